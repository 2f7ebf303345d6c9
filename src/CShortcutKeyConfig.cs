/*
 * Maps keyboard shortcuts read from an XML file to command strings, and answers which command a
 * WinForms key event triggers. The constructor fills a lowercase name-to-Keys table once. Load
 * then walks each element of the file, turns its modifier and key attributes into one combined
 * Keys value through ToKeys and TranslateKeyCode, and stores that value with the command text in
 * the binding dictionary. GetCommand looks up the event's KeyData in that dictionary, so Load must
 * run first or every lookup yields an empty string. The static translate holds the same names as a
 * standalone comparison chain that needs no instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;

/// <summary>
/// ショートカットキー設定を取り扱うクラス
/// </summary>
class CShortcutKeyConfig
{
    /// <summary>
    /// Key-name table built by createTranslateList. Its keys are lowercase letters, digits or
    /// symbols, because TranslateKeyCode lowercases the name before looking it up. Several names
    /// point at the same key, e.g. "del" and "delete" both give Keys.Delete.
    /// </summary>
    Dictionary<string, Keys> m_transList;
    /// <summary>
    /// Shortcut bindings: a key code combined with modifier flags, mapped to a command string. It
    /// stays null until the first Load, and later Load calls add to the same dictionary rather than
    /// replacing it.
    /// </summary>
    Dictionary<Keys, string> m_keyBind;

    /// <summary>
    /// コンストラクタ
    /// </summary>
	public CShortcutKeyConfig()
	{
        // 変換テーブル作成
        createTranslateList();
	}

    /// <summary>
    /// ロード
    /// </summary>
    public bool Load(string fileName)
    {
        // The finally block below closes this reader whether the walk finishes or an XML error
        // escapes. Load has no catch, so parse exceptions reach the caller.
        XmlTextReader reader = null;
        reader = new XmlTextReader(fileName);
        try
        {
            // Skips the XML declaration, comments and whitespace, so the first pass of the loop
            // sees the root element. The root is handled like any other element and becomes a
            // binding if it carries a command attribute.
            reader.MoveToContent();
            // Created lazily and kept across calls. Loading a second file adds its bindings to
            // those of the first, and on a clash the earlier binding stays.
            if (m_keyBind == null)
            {
                m_keyBind = new Dictionary<Keys, string>();
            }
            // do/while rather than while because MoveToContent has already positioned the reader
            // on the first node, which an initial Read would step past.
            do
            {
                XmlNodeType nType = reader.NodeType;
                // Only elements carry the attributes; text, end tags and other node kinds fall
                // through to the next Read.
                if (nType == XmlNodeType.Element)
                {
                    // Each element starts with fresh flags and names, so attributes never carry
                    // over from one element to the next, and their order within the element does
                    // not matter.
                    bool bAlt = false;
                    bool bCtrl = false;
                    bool bShift = false;
                    string keyName = null;
                    string command = null;
                    while (reader.MoveToNextAttribute())
                    {
                        // Case-sensitive letter tests over the whole value: "CS" gives Ctrl+Shift,
                        // "ACS" all three, "SC" the same as "CS", while lowercase "cs" sets
                        // nothing. Other characters in the value are ignored.
                        if (reader.Name == "modifier")
                        {
                            if (reader.Value.Contains("A")) { bAlt = true; }
                            if (reader.Value.Contains("C")) { bCtrl = true; }
                            if (reader.Value.Contains("S")) { bShift = true; }
                        }
                        // Without a key attribute keyName stays null, which TranslateKeyCode turns
                        // into Keys.None, so the binding holds only modifier flags.
                        if (reader.Name == "key") { keyName = reader.Value; }
                        if (reader.Name == "command") { command = reader.Value; }
                    }
                    // An element with no attributes at all also lands here, because command is
                    // still null.
                    if (command == null)
                    {   // COMMAND属性がなければskip
                        // Inside do/while, continue jumps to the reader.Read() condition, so the
                        // reader still advances and the element is simply passed over.
                        continue;
                    }
                    // Example: modifier="C" key="s" command="save" gives Keys.S | Keys.Control.
                    // That is the value WinForms puts in KeyEventArgs.KeyData for Ctrl+S, which is
                    // what lets GetCommand find it.
                    Keys _key = ToKeys(bAlt, bCtrl, bShift, keyName);
                    // Debug-only trace. The last argument clears the three modifier bits to show
                    // the bare key code.
                    Debug.Print("key{0} acs{1}{2}{3} val{4}", _key
                                , _key & Keys.Alt, _key & Keys.Control ,_key & Keys.Shift
                                , _key &(~(Keys.Alt | Keys.Control | Keys.Shift)));
                    // The first binding wins: a later element with the same combination only
                    // writes a warning to debug output, and its command is dropped. Two unknown
                    // key names with the same modifiers both become Keys.None plus those flags and
                    // so also collide here.
                    if (m_keyBind.ContainsKey(_key))
                    {   // already contains key.
                        Debug.WriteLine(string.Format("key:{0} already exists. binding to {1} is ignored ", _key, command), "RUNTIME WARNING");
                    }
                    else
                    {   // add new key.
                        m_keyBind.Add(_key, command);

                    }
                }
            } while (reader.Read());
        }
        finally
        {
            reader.Close();
        }
        // Returned whenever the walk reaches the end of the document. An XML error instead throws,
        // leaving the bindings read up to that point in m_keyBind.
        return true;
    }
    /// <summary>
    /// キーウィンドウで入力されたコマンドがあればコマンドを戻す
    /// </summary>
    public string GetCommand(KeyEventArgs e)
    {
        string ret;

        // Before any Load the dictionary is null. That case and an unbound key both give an empty
        // string, so callers cannot tell them apart by the result.
        if (m_keyBind == null)
        {
            Debug.WriteLine("CShortcutKeyConfig::GetCommand m_keyBind NULL");
            ret = "";
        }
        else { 
        // e.KeyData holds the key code together with the Alt, Control and Shift flags, the same
        // shape ToKeys built. So Ctrl+Shift+S matches only a binding whose modifier had both C and
        // S, not one with C alone.
        if (m_keyBind.ContainsKey(e.KeyData)){
            ret = m_keyBind[e.KeyData];
        }
        else {
            ret = "";
        }
        }
        return ret;

    }
    #region アプリケーション固有値セット
    /// <summary>
    /// Static, case-insensitive form of the name table. It tests the names in order and returns the
    /// first match, or Keys.None when nothing matches; e.g. "PageUp" gives Keys.Prior and "NUM."
    /// gives Keys.Decimal. It holds the same names as createTranslateList, but the two are separate
    /// lists, so a change in one is not reflected in the other. A null keyName throws
    /// NullReferenceException, because Equals is called on it.
    /// </summary>
    public static Keys translate(string keyName)
    {
        if (keyName.Equals("backspace", StringComparison.OrdinalIgnoreCase)) { return Keys.Back; }
        if (keyName.Equals("bs", StringComparison.OrdinalIgnoreCase)) { return Keys.Back; }
        if (keyName.Equals("back", StringComparison.OrdinalIgnoreCase)) { return Keys.Back; }
        if (keyName.Equals("↑", StringComparison.OrdinalIgnoreCase)) { return Keys.Up; }
        if (keyName.Equals("up", StringComparison.OrdinalIgnoreCase)) { return Keys.Up; }
        if (keyName.Equals("↓", StringComparison.OrdinalIgnoreCase)) { return Keys.Down; }
        if (keyName.Equals("down", StringComparison.OrdinalIgnoreCase)) { return Keys.Down; }
        if (keyName.Equals("←", StringComparison.OrdinalIgnoreCase)) { return Keys.Left; }
        if (keyName.Equals("left", StringComparison.OrdinalIgnoreCase)) { return Keys.Left; }
        if (keyName.Equals("→", StringComparison.OrdinalIgnoreCase)) { return Keys.Right; }
        if (keyName.Equals("right", StringComparison.OrdinalIgnoreCase)) { return Keys.Right; }
        if (keyName.Equals("enter", StringComparison.OrdinalIgnoreCase)) { return Keys.Return; }
        if (keyName.Equals("return", StringComparison.OrdinalIgnoreCase)) { return Keys.Return; }
        if (keyName.Equals("ins", StringComparison.OrdinalIgnoreCase)) { return Keys.Insert; }
        if (keyName.Equals("insert", StringComparison.OrdinalIgnoreCase)) { return Keys.Insert; }
        if (keyName.Equals("del", StringComparison.OrdinalIgnoreCase)) { return Keys.Delete; }
        if (keyName.Equals("delete", StringComparison.OrdinalIgnoreCase)) { return Keys.Delete; }
        if (keyName.Equals("home", StringComparison.OrdinalIgnoreCase)) { return Keys.Home; }
        if (keyName.Equals("end", StringComparison.OrdinalIgnoreCase)) { return Keys.End; }
        // WinForms names the page keys Prior and Next, so "pageup"/"prior" and "pagedown"/"next"
        // are aliases for the same two values.
        if (keyName.Equals("pageup", StringComparison.OrdinalIgnoreCase)) { return Keys.Prior; }
        if (keyName.Equals("pagedown", StringComparison.OrdinalIgnoreCase)) { return Keys.Next; }
        if (keyName.Equals("prior", StringComparison.OrdinalIgnoreCase)) { return Keys.Prior; }
        if (keyName.Equals("next", StringComparison.OrdinalIgnoreCase)) { return Keys.Next; }
        if (keyName.Equals("escape", StringComparison.OrdinalIgnoreCase)) { return Keys.Escape; }
        if (keyName.Equals("esc", StringComparison.OrdinalIgnoreCase)) { return Keys.Escape; }
        if (keyName.Equals("space", StringComparison.OrdinalIgnoreCase)) { return Keys.Space; }
        if (keyName.Equals("tab", StringComparison.OrdinalIgnoreCase)) { return Keys.Tab; }
        if (keyName.Equals("printscreen", StringComparison.OrdinalIgnoreCase)) { return Keys.Snapshot; }
        if (keyName.Equals("scrolllock", StringComparison.OrdinalIgnoreCase)) { return Keys.Scroll; }
        if (keyName.Equals("scroll", StringComparison.OrdinalIgnoreCase)) { return Keys.Scroll; }
        if (keyName.Equals("pause", StringComparison.OrdinalIgnoreCase)) { return Keys.Pause; }
        // Letters match ignoring case, so "A" and "a" both give Keys.A. The modifier state comes
        // only from the modifier attribute via ToKeys, never from the letter's case.
        if (keyName.Equals("a", StringComparison.OrdinalIgnoreCase)) { return Keys.A; }
        if (keyName.Equals("b", StringComparison.OrdinalIgnoreCase)) { return Keys.B; }
        if (keyName.Equals("c", StringComparison.OrdinalIgnoreCase)) { return Keys.C; }
        if (keyName.Equals("d", StringComparison.OrdinalIgnoreCase)) { return Keys.D; }
        if (keyName.Equals("e", StringComparison.OrdinalIgnoreCase)) { return Keys.E; }
        if (keyName.Equals("f", StringComparison.OrdinalIgnoreCase)) { return Keys.F; }
        if (keyName.Equals("g", StringComparison.OrdinalIgnoreCase)) { return Keys.G; }
        if (keyName.Equals("h", StringComparison.OrdinalIgnoreCase)) { return Keys.H; }
        if (keyName.Equals("i", StringComparison.OrdinalIgnoreCase)) { return Keys.I; }
        if (keyName.Equals("j", StringComparison.OrdinalIgnoreCase)) { return Keys.J; }
        if (keyName.Equals("k", StringComparison.OrdinalIgnoreCase)) { return Keys.K; }
        if (keyName.Equals("l", StringComparison.OrdinalIgnoreCase)) { return Keys.L; }
        if (keyName.Equals("m", StringComparison.OrdinalIgnoreCase)) { return Keys.M; }
        if (keyName.Equals("n", StringComparison.OrdinalIgnoreCase)) { return Keys.N; }
        if (keyName.Equals("o", StringComparison.OrdinalIgnoreCase)) { return Keys.O; }
        if (keyName.Equals("p", StringComparison.OrdinalIgnoreCase)) { return Keys.P; }
        if (keyName.Equals("q", StringComparison.OrdinalIgnoreCase)) { return Keys.Q; }
        if (keyName.Equals("r", StringComparison.OrdinalIgnoreCase)) { return Keys.R; }
        if (keyName.Equals("s", StringComparison.OrdinalIgnoreCase)) { return Keys.S; }
        if (keyName.Equals("t", StringComparison.OrdinalIgnoreCase)) { return Keys.T; }
        if (keyName.Equals("u", StringComparison.OrdinalIgnoreCase)) { return Keys.U; }
        if (keyName.Equals("v", StringComparison.OrdinalIgnoreCase)) { return Keys.V; }
        if (keyName.Equals("w", StringComparison.OrdinalIgnoreCase)) { return Keys.W; }
        if (keyName.Equals("x", StringComparison.OrdinalIgnoreCase)) { return Keys.X; }
        if (keyName.Equals("y", StringComparison.OrdinalIgnoreCase)) { return Keys.Y; }
        if (keyName.Equals("z", StringComparison.OrdinalIgnoreCase)) { return Keys.Z; }
        // Bare digits mean the top-row keys D0 to D9. Keypad digits need the num or numpad prefix
        // further down.
        if (keyName.Equals("0", StringComparison.OrdinalIgnoreCase)) { return Keys.D0; }
        if (keyName.Equals("1", StringComparison.OrdinalIgnoreCase)) { return Keys.D1; }
        if (keyName.Equals("2", StringComparison.OrdinalIgnoreCase)) { return Keys.D2; }
        if (keyName.Equals("3", StringComparison.OrdinalIgnoreCase)) { return Keys.D3; }
        if (keyName.Equals("4", StringComparison.OrdinalIgnoreCase)) { return Keys.D4; }
        if (keyName.Equals("5", StringComparison.OrdinalIgnoreCase)) { return Keys.D5; }
        if (keyName.Equals("6", StringComparison.OrdinalIgnoreCase)) { return Keys.D6; }
        if (keyName.Equals("7", StringComparison.OrdinalIgnoreCase)) { return Keys.D7; }
        if (keyName.Equals("8", StringComparison.OrdinalIgnoreCase)) { return Keys.D8; }
        if (keyName.Equals("9", StringComparison.OrdinalIgnoreCase)) { return Keys.D9; }
        if (keyName.Equals("d0", StringComparison.OrdinalIgnoreCase)) { return Keys.D0; }
        if (keyName.Equals("d1", StringComparison.OrdinalIgnoreCase)) { return Keys.D1; }
        if (keyName.Equals("d2", StringComparison.OrdinalIgnoreCase)) { return Keys.D2; }
        if (keyName.Equals("d3", StringComparison.OrdinalIgnoreCase)) { return Keys.D3; }
        if (keyName.Equals("d4", StringComparison.OrdinalIgnoreCase)) { return Keys.D4; }
        if (keyName.Equals("d5", StringComparison.OrdinalIgnoreCase)) { return Keys.D5; }
        if (keyName.Equals("d6", StringComparison.OrdinalIgnoreCase)) { return Keys.D6; }
        if (keyName.Equals("d7", StringComparison.OrdinalIgnoreCase)) { return Keys.D7; }
        if (keyName.Equals("d8", StringComparison.OrdinalIgnoreCase)) { return Keys.D8; }
        if (keyName.Equals("d9", StringComparison.OrdinalIgnoreCase)) { return Keys.D9; }
        if (keyName.Equals("f1", StringComparison.OrdinalIgnoreCase)) { return Keys.F1; }
        if (keyName.Equals("f2", StringComparison.OrdinalIgnoreCase)) { return Keys.F2; }
        if (keyName.Equals("f3", StringComparison.OrdinalIgnoreCase)) { return Keys.F3; }
        if (keyName.Equals("f4", StringComparison.OrdinalIgnoreCase)) { return Keys.F4; }
        if (keyName.Equals("f5", StringComparison.OrdinalIgnoreCase)) { return Keys.F5; }
        if (keyName.Equals("f6", StringComparison.OrdinalIgnoreCase)) { return Keys.F6; }
        if (keyName.Equals("f7", StringComparison.OrdinalIgnoreCase)) { return Keys.F7; }
        if (keyName.Equals("f8", StringComparison.OrdinalIgnoreCase)) { return Keys.F8; }
        if (keyName.Equals("f9", StringComparison.OrdinalIgnoreCase)) { return Keys.F9; }
        if (keyName.Equals("f10", StringComparison.OrdinalIgnoreCase)) { return Keys.F10; }
        if (keyName.Equals("f11", StringComparison.OrdinalIgnoreCase)) { return Keys.F11; }
        if (keyName.Equals("f12", StringComparison.OrdinalIgnoreCase)) { return Keys.F12; }
        if (keyName.Equals("f13", StringComparison.OrdinalIgnoreCase)) { return Keys.F13; }
        if (keyName.Equals("f14", StringComparison.OrdinalIgnoreCase)) { return Keys.F14; }
        if (keyName.Equals("f15", StringComparison.OrdinalIgnoreCase)) { return Keys.F15; }
        if (keyName.Equals("f16", StringComparison.OrdinalIgnoreCase)) { return Keys.F16; }
        if (keyName.Equals("f17", StringComparison.OrdinalIgnoreCase)) { return Keys.F17; }
        if (keyName.Equals("f18", StringComparison.OrdinalIgnoreCase)) { return Keys.F18; }
        if (keyName.Equals("f19", StringComparison.OrdinalIgnoreCase)) { return Keys.F19; }
        if (keyName.Equals("f20", StringComparison.OrdinalIgnoreCase)) { return Keys.F20; }
        if (keyName.Equals("f21", StringComparison.OrdinalIgnoreCase)) { return Keys.F21; }
        if (keyName.Equals("f22", StringComparison.OrdinalIgnoreCase)) { return Keys.F22; }
        if (keyName.Equals("f23", StringComparison.OrdinalIgnoreCase)) { return Keys.F23; }
        if (keyName.Equals("f24", StringComparison.OrdinalIgnoreCase)) { return Keys.F24; }
        // "functionN" is an alias for "fN"; both reach the same F-key value.
        if (keyName.Equals("function1", StringComparison.OrdinalIgnoreCase)) { return Keys.F1; }
        if (keyName.Equals("function2", StringComparison.OrdinalIgnoreCase)) { return Keys.F2; }
        if (keyName.Equals("function3", StringComparison.OrdinalIgnoreCase)) { return Keys.F3; }
        if (keyName.Equals("function4", StringComparison.OrdinalIgnoreCase)) { return Keys.F4; }
        if (keyName.Equals("function5", StringComparison.OrdinalIgnoreCase)) { return Keys.F5; }
        if (keyName.Equals("function6", StringComparison.OrdinalIgnoreCase)) { return Keys.F6; }
        if (keyName.Equals("function7", StringComparison.OrdinalIgnoreCase)) { return Keys.F7; }
        if (keyName.Equals("function8", StringComparison.OrdinalIgnoreCase)) { return Keys.F8; }
        if (keyName.Equals("function9", StringComparison.OrdinalIgnoreCase)) { return Keys.F9; }
        if (keyName.Equals("function10", StringComparison.OrdinalIgnoreCase)) { return Keys.F10; }
        if (keyName.Equals("function11", StringComparison.OrdinalIgnoreCase)) { return Keys.F11; }
        if (keyName.Equals("function12", StringComparison.OrdinalIgnoreCase)) { return Keys.F12; }
        if (keyName.Equals("function13", StringComparison.OrdinalIgnoreCase)) { return Keys.F13; }
        if (keyName.Equals("function14", StringComparison.OrdinalIgnoreCase)) { return Keys.F14; }
        if (keyName.Equals("function15", StringComparison.OrdinalIgnoreCase)) { return Keys.F15; }
        if (keyName.Equals("function16", StringComparison.OrdinalIgnoreCase)) { return Keys.F16; }
        if (keyName.Equals("function17", StringComparison.OrdinalIgnoreCase)) { return Keys.F17; }
        if (keyName.Equals("function18", StringComparison.OrdinalIgnoreCase)) { return Keys.F18; }
        if (keyName.Equals("function19", StringComparison.OrdinalIgnoreCase)) { return Keys.F19; }
        if (keyName.Equals("function20", StringComparison.OrdinalIgnoreCase)) { return Keys.F20; }
        if (keyName.Equals("function21", StringComparison.OrdinalIgnoreCase)) { return Keys.F21; }
        if (keyName.Equals("function22", StringComparison.OrdinalIgnoreCase)) { return Keys.F22; }
        if (keyName.Equals("function23", StringComparison.OrdinalIgnoreCase)) { return Keys.F23; }
        if (keyName.Equals("function24", StringComparison.OrdinalIgnoreCase)) { return Keys.F24; }
        if (keyName.Equals("numlock", StringComparison.OrdinalIgnoreCase)) { return Keys.NumLock; }
        // Each keypad operator key accepts three spellings: a word, "num" plus the symbol, and
        // "numpad" plus the symbol.
        if (keyName.Equals("decimal", StringComparison.OrdinalIgnoreCase)) { return Keys.Decimal; }
        if (keyName.Equals("num.", StringComparison.OrdinalIgnoreCase)) { return Keys.Decimal; }
        if (keyName.Equals("numpad.", StringComparison.OrdinalIgnoreCase)) { return Keys.Decimal; }
        if (keyName.Equals("subtract", StringComparison.OrdinalIgnoreCase)) { return Keys.Subtract; }
        if (keyName.Equals("num-", StringComparison.OrdinalIgnoreCase)) { return Keys.Subtract; }
        if (keyName.Equals("numpad-", StringComparison.OrdinalIgnoreCase)) { return Keys.Subtract; }
        if (keyName.Equals("divide", StringComparison.OrdinalIgnoreCase)) { return Keys.Divide; }
        if (keyName.Equals("num/", StringComparison.OrdinalIgnoreCase)) { return Keys.Divide; }
        if (keyName.Equals("numpad/", StringComparison.OrdinalIgnoreCase)) { return Keys.Divide; }
        if (keyName.Equals("multiply", StringComparison.OrdinalIgnoreCase)) { return Keys.Multiply; }
        if (keyName.Equals("num*", StringComparison.OrdinalIgnoreCase)) { return Keys.Multiply; }
        if (keyName.Equals("numpad*", StringComparison.OrdinalIgnoreCase)) { return Keys.Multiply; }
        if (keyName.Equals("num0", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad0; }
        if (keyName.Equals("num1", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad1; }
        if (keyName.Equals("num2", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad2; }
        if (keyName.Equals("num3", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad3; }
        if (keyName.Equals("num4", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad4; }
        if (keyName.Equals("num5", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad5; }
        if (keyName.Equals("num6", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad6; }
        if (keyName.Equals("num7", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad7; }
        if (keyName.Equals("num8", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad8; }
        if (keyName.Equals("num9", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad9; }
        if (keyName.Equals("numpad0", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad0; }
        if (keyName.Equals("numpad1", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad1; }
        if (keyName.Equals("numpad2", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad2; }
        if (keyName.Equals("numpad3", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad3; }
        if (keyName.Equals("numpad4", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad4; }
        if (keyName.Equals("numpad5", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad5; }
        if (keyName.Equals("numpad6", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad6; }
        if (keyName.Equals("numpad7", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad7; }
        if (keyName.Equals("numpad8", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad8; }
        if (keyName.Equals("numpad9", StringComparison.OrdinalIgnoreCase)) { return Keys.NumPad9; }

        // Any other text, including the empty string, ends here.
        return Keys.None;
    }
    #endregion
    /// <summary>
    /// Combines a key name and three modifier flags into one Keys value by OR-ing the flag bits
    /// onto the key code. Example: bCtrl and bShift with "S" gives Keys.S (0x53) | Keys.Shift
    /// (0x10000) | Keys.Control (0x20000) = 0x30053. An unknown name yields Keys.None, so the
    /// result is just the flags.
    /// </summary>
    internal Keys ToKeys(bool bAlt, bool bCtrl, bool bShift, string keyName)
    {
        Keys ret;
        ret = TranslateKeyCode(keyName);
        if (bAlt) { ret = ret | Keys.Alt; }
        if (bCtrl) { ret = ret | Keys.Control; }
        if (bShift) { ret = ret | Keys.Shift; }
        return ret;
    }
    #region 内部処理実装
    /// <summary>
    /// Fills the instance table used by TranslateKeyCode. Dictionary.Add throws on a duplicate key,
    /// so each name may appear only once. A second run on the same instance would throw on the
    /// first Add, because the filled table is kept rather than recreated. Names must be stored
    /// lowercase, since lookups lowercase their input first.
    /// </summary>
    private void createTranslateList()
    {
        if (m_transList == null)
        {
            m_transList = new Dictionary<string, Keys>();
        }
        m_transList.Add("backspace", Keys.Back);
        m_transList.Add("bs", Keys.Back);
        m_transList.Add("back", Keys.Back);
        m_transList.Add("↑", Keys.Up);
        m_transList.Add("up", Keys.Up);
        m_transList.Add("↓", Keys.Down);
        m_transList.Add("down", Keys.Down);
        m_transList.Add("←", Keys.Left);
        m_transList.Add("left", Keys.Left);
        m_transList.Add("→", Keys.Right);
        m_transList.Add("right", Keys.Right);
        m_transList.Add("enter", Keys.Return);
        m_transList.Add("return", Keys.Return);
        m_transList.Add("ins", Keys.Insert);
        m_transList.Add("insert", Keys.Insert);
        m_transList.Add("del", Keys.Delete);
        m_transList.Add("delete", Keys.Delete);
        m_transList.Add("home", Keys.Home);
        m_transList.Add("end", Keys.End);
        m_transList.Add("pageup", Keys.Prior);
        m_transList.Add("pagedown", Keys.Next);
        m_transList.Add("prior", Keys.Prior);
        m_transList.Add("next", Keys.Next);
        m_transList.Add("escape", Keys.Escape);
        m_transList.Add("esc", Keys.Escape);
        m_transList.Add("space", Keys.Space);
        m_transList.Add("tab", Keys.Tab);
        m_transList.Add("printscreen", Keys.Snapshot);
        m_transList.Add("scrolllock", Keys.Scroll);
        m_transList.Add("scroll", Keys.Scroll);
        m_transList.Add("pause", Keys.Pause);
        m_transList.Add("a", Keys.A);
        m_transList.Add("b", Keys.B);
        m_transList.Add("c", Keys.C);
        m_transList.Add("d", Keys.D);
        m_transList.Add("e", Keys.E);
        m_transList.Add("f", Keys.F);
        m_transList.Add("g", Keys.G);
        m_transList.Add("h", Keys.H);
        m_transList.Add("i", Keys.I);
        m_transList.Add("j", Keys.J);
        m_transList.Add("k", Keys.K);
        m_transList.Add("l", Keys.L);
        m_transList.Add("m", Keys.M);
        m_transList.Add("n", Keys.N);
        m_transList.Add("o", Keys.O);
        m_transList.Add("p", Keys.P);
        m_transList.Add("q", Keys.Q);
        m_transList.Add("r", Keys.R);
        m_transList.Add("s", Keys.S);
        m_transList.Add("t", Keys.T);
        m_transList.Add("u", Keys.U);
        m_transList.Add("v", Keys.V);
        m_transList.Add("w", Keys.W);
        m_transList.Add("x", Keys.X);
        m_transList.Add("y", Keys.Y);
        m_transList.Add("z", Keys.Z);
        // Digit strings and their "d" forms both lead to the top-row keys, matching the order used
        // in translate.
        m_transList.Add("0", Keys.D0);
        m_transList.Add("1", Keys.D1);
        m_transList.Add("2", Keys.D2);
        m_transList.Add("3", Keys.D3);
        m_transList.Add("4", Keys.D4);
        m_transList.Add("5", Keys.D5);
        m_transList.Add("6", Keys.D6);
        m_transList.Add("7", Keys.D7);
        m_transList.Add("8", Keys.D8);
        m_transList.Add("9", Keys.D9);
        m_transList.Add("d0", Keys.D0);
        m_transList.Add("d1", Keys.D1);
        m_transList.Add("d2", Keys.D2);
        m_transList.Add("d3", Keys.D3);
        m_transList.Add("d4", Keys.D4);
        m_transList.Add("d5", Keys.D5);
        m_transList.Add("d6", Keys.D6);
        m_transList.Add("d7", Keys.D7);
        m_transList.Add("d8", Keys.D8);
        m_transList.Add("d9", Keys.D9);
        m_transList.Add("f1", Keys.F1);
        m_transList.Add("f2", Keys.F2);
        m_transList.Add("f3", Keys.F3);
        m_transList.Add("f4", Keys.F4);
        m_transList.Add("f5", Keys.F5);
        m_transList.Add("f6", Keys.F6);
        m_transList.Add("f7", Keys.F7);
        m_transList.Add("f8", Keys.F8);
        m_transList.Add("f9", Keys.F9);
        m_transList.Add("f10", Keys.F10);
        m_transList.Add("f11", Keys.F11);
        m_transList.Add("f12", Keys.F12);
        m_transList.Add("f13", Keys.F13);
        m_transList.Add("f14", Keys.F14);
        m_transList.Add("f15", Keys.F15);
        m_transList.Add("f16", Keys.F16);
        m_transList.Add("f17", Keys.F17);
        m_transList.Add("f18", Keys.F18);
        m_transList.Add("f19", Keys.F19);
        m_transList.Add("f20", Keys.F20);
        m_transList.Add("f21", Keys.F21);
        m_transList.Add("f22", Keys.F22);
        m_transList.Add("f23", Keys.F23);
        m_transList.Add("f24", Keys.F24);
        m_transList.Add("function1", Keys.F1);
        m_transList.Add("function2", Keys.F2);
        m_transList.Add("function3", Keys.F3);
        m_transList.Add("function4", Keys.F4);
        m_transList.Add("function5", Keys.F5);
        m_transList.Add("function6", Keys.F6);
        m_transList.Add("function7", Keys.F7);
        m_transList.Add("function8", Keys.F8);
        m_transList.Add("function9", Keys.F9);
        m_transList.Add("function10", Keys.F10);
        m_transList.Add("function11", Keys.F11);
        m_transList.Add("function12", Keys.F12);
        m_transList.Add("function13", Keys.F13);
        m_transList.Add("function14", Keys.F14);
        m_transList.Add("function15", Keys.F15);
        m_transList.Add("function16", Keys.F16);
        m_transList.Add("function17", Keys.F17);
        m_transList.Add("function18", Keys.F18);
        m_transList.Add("function19", Keys.F19);
        m_transList.Add("function20", Keys.F20);
        m_transList.Add("function21", Keys.F21);
        m_transList.Add("function22", Keys.F22);
        m_transList.Add("function23", Keys.F23);
        m_transList.Add("function24", Keys.F24);
        m_transList.Add("numlock", Keys.NumLock);
        m_transList.Add("decimal", Keys.Decimal);
        m_transList.Add("num.", Keys.Decimal);
        m_transList.Add("numpad.", Keys.Decimal);
        m_transList.Add("subtract", Keys.Subtract);
        m_transList.Add("num-", Keys.Subtract);
        m_transList.Add("numpad-", Keys.Subtract);
        m_transList.Add("divide", Keys.Divide);
        m_transList.Add("num/", Keys.Divide);
        m_transList.Add("numpad/", Keys.Divide);
        m_transList.Add("multiply", Keys.Multiply);
        m_transList.Add("num*", Keys.Multiply);
        m_transList.Add("numpad*", Keys.Multiply);
        // Keypad digits accept both the "num" and the "numpad" prefix.
        m_transList.Add("num0", Keys.NumPad0);
        m_transList.Add("num1", Keys.NumPad1);
        m_transList.Add("num2", Keys.NumPad2);
        m_transList.Add("num3", Keys.NumPad3);
        m_transList.Add("num4", Keys.NumPad4);
        m_transList.Add("num5", Keys.NumPad5);
        m_transList.Add("num6", Keys.NumPad6);
        m_transList.Add("num7", Keys.NumPad7);
        m_transList.Add("num8", Keys.NumPad8);
        m_transList.Add("num9", Keys.NumPad9);
        m_transList.Add("numpad0", Keys.NumPad0);
        m_transList.Add("numpad1", Keys.NumPad1);
        m_transList.Add("numpad2", Keys.NumPad2);
        m_transList.Add("numpad3", Keys.NumPad3);
        m_transList.Add("numpad4", Keys.NumPad4);
        m_transList.Add("numpad5", Keys.NumPad5);
        m_transList.Add("numpad6", Keys.NumPad6);
        m_transList.Add("numpad7", Keys.NumPad7);
        m_transList.Add("numpad8", Keys.NumPad8);
        m_transList.Add("numpad9", Keys.NumPad9);
    }
    /// <summary>
    /// Looks a name up in m_transList after lowering it, so "F5" and "f5" both give Keys.F5. Null
    /// becomes an empty string, which is not in the table. Lowering uses the current culture,
    /// whereas translate compares ordinally, ignoring case.
    /// </summary>
    private Keys TranslateKeyCode(string str)
    {
        Keys ret;

        try
        {
            // The indexer throws KeyNotFoundException for a name not in the table; the catch below
            // turns that into a result.
            ret = m_transList[(str ?? "").ToLower()];
        }
        catch (KeyNotFoundException e)
        {
            // An unknown name is reported to debug output and becomes Keys.None, so one bad key
            // attribute does not stop Load.
            Debug.WriteLine(e.Message);
            ret = Keys.None;
        }
        return ret;
    }
    #endregion

}

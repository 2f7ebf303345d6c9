/*
 * Holds one command: a fixed-size byte buffer filled by Push, plus a name, an output port and a
 * shortcut key. Save writes these as a Command XML element with Name, Port, bind and Data
 * children. Load reads that same layout back, walking nodes until the closing Command tag. The
 * shortcut key is stored as modifier letters plus a bare key name, and rebuilt on load through
 * CShortcutKeyConfig.translate.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;

namespace LORVAVIA
{
    class RSCommand
    {
        /// <summary>
        /// Buffer length for each new instance; it is static but not readonly, so a change affects
        /// only commands created afterwards.
        /// </summary>
        public static uint COMMAND_SIZE = 240;
        Keys m_shortcutKey;

        // メンバー変数/初期化
        byte[] m_data;
        /// <summary>
        /// Next write index into m_data.
        /// </summary>
        byte m_dataStackPointer;
        string m_name;
        int m_outPort;

        public RSCommand()
        {
            // Unpushed bytes stay zero, and Save writes the whole buffer regardless of how many
            // bytes were pushed.
            m_data = new byte[COMMAND_SIZE];
            m_dataStackPointer = 0;
            m_outPort = 0;
        }

        public void Push(byte d)
        {
            // Once the buffer is full, further bytes are silently dropped; with 240 bytes, the
            // 241st Push changes nothing.
            if ((0 <= m_dataStackPointer) && (m_dataStackPointer < COMMAND_SIZE))
            {
                m_data[m_dataStackPointer] = d;
                m_dataStackPointer++;
            }
        }

        public Keys ShortcutKey
        {
            get { return m_shortcutKey; }
            set { m_shortcutKey = value; }
        }

        public byte[] Get()
        {
            // Returns the internal array itself, so callers can read and change the stored bytes
            // directly.
            return m_data;
        }

        public string GetName()
        {
            return m_name;
        }

        public void SetName(string name)
        {
            m_name = name;
        }

        public int GetOutPort()
        {
            return m_outPort;
        }

        public void SetOutPort(int portNum)
        {
            m_outPort = portNum;
        }

        public override string ToString()
        {
            return GetDetailString();
        }

        public string GetDetailString()
        {
            return m_name;
        }

        public bool Save(XmlTextWriter writer)
        {
            string modifier = null;

            writer.WriteStartElement("Command");

            writer.WriteStartElement("Name");
            writer.WriteString(m_name);
            writer.WriteEndElement();

            writer.WriteStartElement("Port");
            writer.WriteValue(m_outPort);
            writer.WriteEndElement();

            writer.WriteStartElement("bind");
            // Modifiers become letters in A, C, S order; for example, Ctrl+Shift+F5 gives modifier
            // "CS" and key "F5".
            modifier = "";
            if ((ShortcutKey & Keys.Alt) != 0) modifier += "A";
            if ((ShortcutKey & Keys.Control) != 0) modifier += "C";
            if ((ShortcutKey & Keys.Shift) != 0) modifier += "S";
            writer.WriteAttributeString("modifier", modifier);

            // Clearing the modifier bits leaves only the key code, whose enum name is written.
            Keys keyCode = ShortcutKey & 
                ~Keys.Alt & 
                ~Keys.Control &
                ~Keys.Shift;
            writer.WriteAttributeString("key", keyCode.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("Data");
            // BinHex writes every byte as two hex characters, so 240 bytes become 480 characters.
            writer.WriteBinHex(m_data, 0, m_data.Length);
            writer.WriteEndElement();

            writer.WriteFullEndElement();

            return true;
        }

        public bool Load(XmlReader reader)
        {
            // The reader must be positioned on the Command start element; otherwise nothing is
            // read and false is returned.
            if (reader.Name != "Command") return false;
            Debug.Print("START {0}", "LORVAVIA::RSCommand::Load");

            bool endOfCommand = false;
            bool moved = false; // ReadElementContentAs〜 は次のノードまで読み進める
            do
            {
                Debug.Print("  Type:{0} Name:{1} Value:{2}", reader.NodeType, reader.Name, reader.Value);
                // When a ReadElementContentAs call has already advanced the reader, the loop
                // condition skips reader.Read() so the next node is not skipped.
                moved = false;

                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (reader.Name == "Name")
                        {
                            m_name = reader.ReadElementContentAsString();
                            moved = true;
                        }
                        else if (reader.Name == "Port")
                        {
                            m_outPort = reader.ReadElementContentAsInt();
                            moved = true;
                            // A stored port of 0 is loaded as 1.
                            if (m_outPort == 0)
                            {
                                Debug.Print("Obsolete out port setting. default to 0");
                                m_outPort = 1;
                            }
                        }
                        else if (reader.Name == "bind")
                        {
                            // Reset before reading attributes so flags already held by this object
                            // do not accumulate.
                            ShortcutKey = Keys.None;
                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Name == "modifier")
                                {
                                    if (reader.Value.Contains("A")) ShortcutKey |= Keys.Alt;
                                    if (reader.Value.Contains("C")) ShortcutKey |= Keys.Control;
                                    if (reader.Value.Contains("S")) ShortcutKey |= Keys.Shift;
                                }

                                if (reader.Name == "key")
                                {
                                    // The key name is converted and ORed with any modifiers
                                    // already set.
                                    ShortcutKey |= CShortcutKeyConfig.translate(reader.Value);
                                }
                            }
                        }
                        else if (reader.Name == "Data")
                        {
                            // Fills at most m_data.Length bytes; shorter data leaves the remaining
                            // bytes unchanged.
                            reader.ReadElementContentAsBinHex(m_data, 0, m_data.Length);
                            reader.ReadElementContentAsBinHex(new byte[m_data.Length], 0, m_data.Length); // 要素の残りを読み終えて次のノードへ
                            moved = true;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Only the Command end tag stops the loop; other end tags are passed over.
                        if (reader.Name == "Command") endOfCommand = true;
                        break;
                }
            } while ((endOfCommand == false) && (moved || reader.Read()));

            Debug.Print("END {0}", "LORVAVIA::RSCommand::Load");
            // Returns true once reading starts, whichever children were present.
            return true;
        }
    }
}

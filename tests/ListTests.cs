/*
 * Tests the command list box on FormMain: reordering by drag and drop, deleting from the context
 * menu, and the shortcut tooltip. Events are raised by calling Control's protected On methods
 * through reflection at row-centre coordinates, so no real pointer or drag loop is needed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

namespace IxmeLin.Tests
{
  // the command list's own events, raised as the pointer raises them
  [TestFixture]
  public class ListTests
  {
    static void Raise(ListBox list, string handler, EventArgs e)
    {
      // The method is looked up on Control but invoked on the list. Virtual dispatch still runs
      // any override, and the handlers attached by the form fire as well.
      typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { e });
    }

    static Point RowCentre(ListBox list, int row)
    {
      Rectangle r = list.GetItemRectangle(row);
      // For example, a row at (0, 13) sized 120 by 13 gives the point (60, 19).
      return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
    }

    [Test]
    public void DropMovesThePressedCommandOntoTheTargetRow()
    {
      using (FormMain form = DeviceTests.ShowForm(DeviceTests.Pattern("a", 1, Keys.None), DeviceTests.Pattern("b", 1, Keys.None), DeviceTests.Pattern("c", 1, Keys.None))) {
        ListBox list = DeviceTests.Find<ListBox>(form, "listData");
        Point pressed = RowCentre(list, 1);
        Raise(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, pressed.X, pressed.Y, 0));
        list.SelectedIndex = 0; // mono moves the selection with the pointer

        // Drop events carry screen coordinates, unlike mouse events, so the row centre is
        // converted. The pressed row decides what moves, even though the data object holds the
        // selected item.
        Point target = list.PointToScreen(RowCentre(list, 0));
        Raise(list, "OnDragDrop", new DragEventArgs(new DataObject(list.SelectedItems), 0, target.X, target.Y, DragDropEffects.All, DragDropEffects.Move));

        CollectionAssert.AreEqual(new[] { "b", "a", "c" }, DeviceTests.ControllerOf(form).GetDataModel().Select(c => c.GetName()));
        // The selection follows the moved command to its new row 0.
        Assert.AreEqual(0, list.SelectedIndex);
      }
    }

    [Test]
    public void DeleteRemovesTheSelectedCommand()
    {
      using (FormMain form = DeviceTests.ShowForm(DeviceTests.Pattern("a", 1, Keys.None), DeviceTests.Pattern("b", 1, Keys.None))) {
        ListBox list = DeviceTests.Find<ListBox>(form, "listData");
        list.SelectedIndex = 0;

        list.ContextMenuStrip.Items["deleteToolStripMenuItem"].PerformClick();

        CollectionAssert.AreEqual(new[] { "b" }, DeviceTests.ControllerOf(form).GetDataModel().Select(c => c.GetName()));
      }
    }

    [Test]
    public void PointerOverACommandShowsItsShortcutKey()
    {
      using (FormMain form = DeviceTests.ShowForm(DeviceTests.Pattern("a", 1, Keys.None), DeviceTests.Pattern("b", 1, Keys.Control | Keys.A))) {
        ListBox list = DeviceTests.Find<ListBox>(form, "listData");
        Point over = RowCentre(list, 1);

        // A move with no button held over row 1 sets the tooltip to that command's key, in the
        // text form of the Keys value.
        Raise(list, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, over.X, over.Y, 0));

        ToolTip tip = (ToolTip)typeof(FormMain).GetField("toolTip1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        Assert.AreEqual("A, Control", tip.GetToolTip(list));
      }
    }
  }
}

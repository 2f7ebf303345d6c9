/*
 * Tests the controller's command list. A list exported and imported into a fresh controller must
 * give back the same names, out ports, shortcut keys and bytes, and SetCommandName must keep the
 * names distinct.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using NUnit.Framework;
using LORVAVIA;

namespace IxmeLin.Tests
{
  [TestFixture]
  public class CommandListTests
  {
    [Test]
    public void ExportedListImportsWithSameCommands()
    {
      Controller exporter = new Controller();
      exporter.GetDataModel().Add(DeviceTests.Pattern("tv power", 3, Keys.Control | Keys.Shift | Keys.F5));
      exporter.GetDataModel().Add(DeviceTests.Pattern("light", 2, Keys.Alt | Keys.Z));
      string file = Path.GetTempFileName();
      string plain = Path.GetTempFileName();
      try {
        exporter.Export(file);
        using (XmlTextWriter writer = new XmlTextWriter(plain, Encoding.UTF8)) { // no whitespace between the elements
          writer.WriteStartElement("RSCommand");
          foreach (RSCommand cmd in exporter.GetDataModel()) cmd.Save(writer);
          writer.WriteEndElement();
        }
        // Both files must import to the same two commands in the same order. So Import has to read
        // the exported layout and the compact one written above alike.
        foreach (string f in new[] { file, plain }) {
          Controller importer = new Controller();
          importer.Import(f);

          DataModel got = importer.GetDataModel();
          Assert.AreEqual(2, got.Count, f);
          for (int i = 0; i < got.Count; i++) {
            RSCommand expected = exporter.GetDataModel()[i];
            Assert.AreEqual(expected.GetName(), got[i].GetName());
            Assert.AreEqual(expected.GetOutPort(), got[i].GetOutPort());
            Assert.AreEqual(expected.ShortcutKey, got[i].ShortcutKey);
            CollectionAssert.AreEqual(expected.Get(), got[i].Get());
          }
        }
      } finally {
        File.Delete(file);
        File.Delete(plain);
      }
    }

    [Test]
    public void SetCommandNameRefusesAnotherCommandsName()
    {
      Controller controller = new Controller();
      controller.GetDataModel().Add(DeviceTests.Pattern("a", 1, Keys.None));
      controller.GetDataModel().Add(DeviceTests.Pattern("b", 1, Keys.None));

      // Renaming command 1 to the name command 0 holds is refused and leaves the old name in
      // place. A command may keep its own name, and index 2 is past the end of this two-command
      // list.
      Assert.IsFalse(controller.SetCommandName(1, "a"));
      Assert.AreEqual("b", controller.GetDataModel()[1].GetName());
      Assert.IsTrue(controller.SetCommandName(0, "a"), "its own name");
      Assert.IsTrue(controller.SetCommandName(1, "c"));
      Assert.AreEqual("c", controller.GetDataModel()[1].GetName());
      Assert.IsFalse(controller.SetCommandName(2, "d"), "no such command");
    }
  }
}

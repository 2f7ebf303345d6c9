using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using LORVAVIA;

namespace IxmeLin.Tests
{
  [TestFixture]
  public class CommandListTests
  {
    static RSCommand MakeCommand(string name, int outPort, Keys key, byte seed)
    {
      RSCommand cmd = new RSCommand();
      cmd.SetName(name);
      cmd.SetOutPort(outPort);
      cmd.ShortcutKey = key;
      for (int i = 0; i < RSCommand.COMMAND_SIZE; i++) cmd.Push((byte)(seed + i));
      return cmd;
    }

    [Test]
    public void ExportedListImportsWithSameCommands()
    {
      Controller exporter = new Controller();
      exporter.GetDataModel().Add(MakeCommand("tv power", 3, Keys.Control | Keys.Shift | Keys.F5, 7));
      exporter.GetDataModel().Add(MakeCommand("light", 2, Keys.Alt | Keys.Z, 200));
      string file = Path.GetTempFileName();
      try {
        exporter.Export(file);
        Controller importer = new Controller();
        importer.Import(file);

        DataModel got = importer.GetDataModel();
        Assert.AreEqual(2, got.Count);
        for (int i = 0; i < got.Count; i++) {
          RSCommand expected = exporter.GetDataModel()[i];
          Assert.AreEqual(expected.GetName(), got[i].GetName());
          Assert.AreEqual(expected.GetOutPort(), got[i].GetOutPort());
          Assert.AreEqual(expected.ShortcutKey, got[i].ShortcutKey);
          CollectionAssert.AreEqual(expected.Get(), got[i].Get());
        }
      } finally {
        File.Delete(file);
      }
    }

    [Test]
    public void SetCommandNameRefusesAnotherCommandsName()
    {
      Controller controller = new Controller();
      controller.GetDataModel().Add(MakeCommand("a", 1, Keys.None, 0));
      controller.GetDataModel().Add(MakeCommand("b", 1, Keys.None, 0));

      Assert.IsFalse(controller.SetCommandName(1, "a"));
      Assert.AreEqual("b", controller.GetDataModel()[1].GetName());
      Assert.IsTrue(controller.SetCommandName(0, "a"), "its own name");
      Assert.IsTrue(controller.SetCommandName(1, "c"));
      Assert.AreEqual("c", controller.GetDataModel()[1].GetName());
      Assert.IsFalse(controller.SetCommandName(2, "d"), "no such command");
    }
  }
}

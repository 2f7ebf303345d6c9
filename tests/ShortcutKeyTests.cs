/*
 * Checks that every key offered in DlgCommandProperty's key list survives a full round trip. Each
 * key must be chosen and confirmed with OK, shown again by a fresh dialog, and kept through Export
 * and Import.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;
using LORVAVIA;

namespace IxmeLin.Tests
{
  [TestFixture]
  public class ShortcutKeyTests
  {
    [Test]
    public void EveryKeyThePropertyDialogOffersSurvivesOkAndExportImport()
    {
      Controller controller = new Controller();
      Keys[] offered;
      using (DlgCommandProperty dlg = new DlgCommandProperty()) {
        offered = DeviceTests.Find<ComboBox>(dlg, "comboKey").Items.Cast<Keys>().ToArray();
      }
      // Command i gets offered key i, so each key is tried exactly once, and the final list must
      // equal the offered list in order.
      for (int i = 0; i < offered.Length; i++) {
        controller.GetDataModel().Add(DeviceTests.Pattern("command_" + i, 1, Keys.None));
        using (DlgCommandProperty dlg = new DlgCommandProperty()) {
          // Init binds the dialog to command i of the controller before the key is chosen and OK
          // is clicked.
          dlg.Init(controller, i);
          dlg.Show();
          DeviceTests.Find<ComboBox>(dlg, "comboKey").SelectedIndex = i;
          DeviceTests.Find<Button>(dlg, "btnOK").PerformClick();
        }
        using (DlgCommandProperty dlg = new DlgCommandProperty()) {
          dlg.Init(controller, i);
          Assert.AreEqual(offered[i], DeviceTests.Find<ComboBox>(dlg, "comboKey").SelectedItem, "the dialog shows the key it set");
        }
      }
      CollectionAssert.AreEqual(offered, controller.GetDataModel().Select(c => c.ShortcutKey), "after OK");

      string file = Path.GetTempFileName();
      try {
        controller.Export(file);
        Controller imported = new Controller();
        imported.Import(file);
        CollectionAssert.AreEqual(offered, imported.GetDataModel().Select(c => c.ShortcutKey), "after Export and Import");
      } finally {
        File.Delete(file);
      }
    }
  }
}

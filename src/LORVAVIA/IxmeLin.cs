/*
 * Form that, on load, gives the controller a fixed port name and shows that name in a label
 * through the controller's change event; setup failures are only written to debug output.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace LORVAVIA
{
    public partial class IxmeLin : Form
    {

        Controller controller = new Controller();

        public IxmeLin()
        {
            InitializeComponent();

            // Subscribing before the Load event lets the label catch the first port change.
            controller.OnSerialPortChange += new OnSerialPortChangeHandler(onSerialPortChange);
        }

        private void main_Load(object sender, EventArgs e)
        {
            try
            {
                controller.setSerialPort("COM16");
            }
            catch (Exception)
            {
                Debug.WriteLine("COM PORT BAD.");
            }

            Debug.WriteLine("Hello World.");
        }

        void onSerialPortChange(string portName)
        {
            comPortName.Text = portName;
        }
    }
}

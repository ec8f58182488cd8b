using System.Windows;
using FENSAVEX.Core;

namespace FENSAVEX.GUI
{
    /// <summary>
    /// Asks for the email and serial number. Only a serial that validates clears IsExit; closing
    /// the dialog in any other way leaves IsExit as the caller set it.
    /// </summary>
    public partial class RegisterDialog : Window
    {
        /// <summary>
        /// Callers set this to true before ShowDialog and read it afterwards. It is set to false
        /// only after a successful registration.
        /// </summary>
        public bool IsExit { get; set; }

        public RegisterDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A valid pair is saved to the registry and the dialog closes. An invalid one shows an
        /// error and the dialog stays open for another try.
        /// </summary>
        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            string email = this.txtEmail.Text;
            string serial = this.txtSerial.Text;
            Register register = new Register();

            if (register.ValidateSerial(email, serial))
            {
                register.SaveSerial(email, serial);
                this.IsExit = false;
                this.Close();
            }
            else
            {
                MessageBox.Show("The email or serial number is not valid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

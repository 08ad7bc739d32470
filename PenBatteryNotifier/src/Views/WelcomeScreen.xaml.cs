/*
 * Fills the welcome window's title and message with strings picked in their machine-specific
 * variant. InitializeComponent has to run first because it creates MessageText.
 */
using System.Windows;

namespace PenBatteryNotifier.Views
{
    /// <summary>
    /// Shown when the Release1 part starts.
    /// </summary>
    public partial class WelcomeScreen : Window
    {
        public WelcomeScreen()
        {
            InitializeComponent();
            // Read once so that both lookups below use the same machine flag.
            bool isCaltetixMachine = ResourceHelper.Instance.IsCaltetixMachine;
            Title = ResourceHelper.Instance.GetMachineSpecificString("WelcomeScreen_Title", isCaltetixMachine);
            MessageText.Text = ResourceHelper.Instance.GetMachineSpecificString("WelcomeScreen_Message", isCaltetixMachine);
        }
    }
}

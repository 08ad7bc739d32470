using System;
using System.Windows;

namespace PenBatteryNotifier.Views
{
    /// <summary>
    /// Introduces the SuperCap pen. It records when it was shown, so that it appears at most once
    /// a day, and its check box sets the DoNotShowSCAPIntro flag that CommonUtils reads.
    /// </summary>
    public partial class SCAPPenIntroductionScreen : Window
    {
        private static SCAPPenIntroductionScreen instance;
        private RegistryHelper regHlpr = new RegistryHelper();

        /// <summary>
        /// A closed window cannot be shown again, so the next call after a close builds a new one.
        /// </summary>
        public static SCAPPenIntroductionScreen Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SCAPPenIntroductionScreen();
                }
                return instance;
            }
        }

        public bool IsWindowActive { get; private set; }

        private SCAPPenIntroductionScreen()
        {
            InitializeComponent();
            bool isCaltetixMachine = ResourceHelper.Instance.IsCaltetixMachine;
            Title = ResourceHelper.Instance.GetMachineSpecificString("Message_SCAPIntroScreen_Title", isCaltetixMachine);
            DescriptionText.Text = ResourceHelper.Instance.GetMachineSpecificString("Message_SCAPIntroScreen_Description", isCaltetixMachine);
            DoNotShowText.Text = ResourceHelper.Instance.GetMachineSpecificString("Message_SCAPIntroScreen_DoNotShowMessage", isCaltetixMachine);
            DoNotShowCheck.Content = ResourceHelper.Instance.GetMachineSpecificString("Message_DoNotShowCheck", isCaltetixMachine);
        }

        /// <summary>
        /// True when the last showing, kept as DateTime ticks, is less than a day ago.
        /// </summary>
        public bool IsWindowDisplayedInLastDay()
        {
            object lastDisplayTime = regHlpr.ReadRegistryKey((int)RegistryHives.HKEY_CURRENT_USER, CommonConstants.RegSubKeyRootPath, CommonConstants.RegKeySCAPIntroScreenLastDisplayTime);
            long ticks;
            return lastDisplayTime != null && long.TryParse(lastDisplayTime.ToString(), out ticks)
                && (DateTime.Now - new DateTime(ticks)).TotalDays < 1;
        }

        public void ShowWindow()
        {
            regHlpr.WriteRegistryKey((int)RegistryHives.HKEY_CURRENT_USER, CommonConstants.RegSubKeyRootPath, CommonConstants.RegKeySCAPIntroScreenLastDisplayTime, DateTime.Now.Ticks.ToString());
            IsWindowActive = true;
            Show();
        }

        private void DoNotShowCheck_Click(object sender, RoutedEventArgs e)
        {
            regHlpr.WriteRegistryKey((int)RegistryHives.HKEY_CURRENT_USER, CommonConstants.RegSubKeyRootPath, CommonConstants.RegKeyDonotShowSCAPIntro, Convert.ToString(DoNotShowCheck.IsChecked == true));
        }

        protected override void OnClosed(EventArgs e)
        {
            IsWindowActive = false;
            instance = null;
            base.OnClosed(e);
        }
    }
}

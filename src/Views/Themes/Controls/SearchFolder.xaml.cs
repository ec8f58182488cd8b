/*
 * Code-behind for the folder-scan control. It toggles between a default grid and a scanning grid,
 * and pauses or resumes a looping sideways animation on imgWaiting to match. The control creates
 * its own SearchFolderViewModel as DataContext and writes the chosen path into it. The animation
 * is set up on Loaded, so its pause and resume calls rely on that having run first.
 */
namespace FENSAVEX.Views.Themes.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.IO;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using Forms = System.Windows.Forms;

    /// <summary>
    /// Interaction logic for SearchFolder.xaml
    /// </summary>
    public partial class SearchFolder : UserControl
    {
        private Forms.FolderBrowserDialog folderBrowserDialog = new Forms.FolderBrowserDialog();
        private Storyboard translationStoryboard = new Storyboard();
        private FENSAVEX.ViewModels.SearchFolderViewModel searchFolderViewModel;

        public SearchFolder()
        {
            this.InitializeComponent();
            this.searchFolderViewModel = new FENSAVEX.ViewModels.SearchFolderViewModel();
            this.DataContext = this.searchFolderViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.gridScanDefault.Visibility = Visibility.Visible;
            this.gridScaning.Visibility = Visibility.Collapsed;
            this.SetTranslationStoryboard();
        }

        private void BtnScanPath_Click(object sender, RoutedEventArgs e)
        {
            this.folderBrowserDialog.ShowDialog();
            // An empty SelectedPath leaves the view model's current ScanPath unchanged.
            if (this.folderBrowserDialog.SelectedPath != String.Empty)
            {
                this.searchFolderViewModel.ScanPath = this.folderBrowserDialog.SelectedPath;
            }
        }

        private void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // The Scan button only switches the view. If the directory is missing, a message box
            // is shown and the default grid stays visible.
            var directory = new DirectoryInfo(this.searchFolderViewModel.ScanPath);
            if (directory.Exists)
            {
                this.gridScanDefault.Visibility = Visibility.Collapsed;
                this.gridScaning.Visibility = Visibility.Visible;
                this.ResumeTranslationStoryboard();
            }
            else
            {
                Forms.MessageBox.Show("Folder not found, please try another folder", "Error", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Scans the given folder as the Scan button does: its Click handler first, then its
        /// command. MainWindow uses it for a folder given on the command line.
        /// </summary>
        public void StartScan(string path)
        {
            this.searchFolderViewModel.ScanPath = path;
            // Null event args are passed because the handler does not read them.
            this.BtnScan_Click(this, null);
            this.searchFolderViewModel.ScanStartCmd.Execute(null);
        }

        private void BtnScanStop_Click(object sender, RoutedEventArgs e)
        {
            this.gridScanDefault.Visibility = Visibility.Visible;
            this.gridScaning.Visibility = Visibility.Collapsed;
            this.PauseTranslationStoryboard();
        }

        private void BtnPause_Checked(object sender, RoutedEventArgs e)
        {
            this.PauseTranslationStoryboard();
        }

        private void BtnPause_Unchecked(object sender, RoutedEventArgs e)
        {
            this.ResumeTranslationStoryboard();
        }

        /// <summary>
        /// Animates the image's X offset from 0 to 10 over 200 ms and repeats forever. The
        /// transform is registered by name so the storyboard can target it.
        /// </summary>
        private void SetTranslationStoryboard()
        {
            var translateTransform = new TranslateTransform();
            this.imgWaiting.RenderTransform = translateTransform;
            var animatedTranslation = new DoubleAnimation(
                0,
                10,
                new Duration(TimeSpan.FromMilliseconds(200)));

            // Loaded can fire more than once, and RegisterName throws on a duplicate name, so any
            // earlier registration is removed first.
            if (this.FindName("AnimatedTranslateTransform") != null)
            {
                this.UnregisterName("AnimatedTranslateTransform");
            }
            this.RegisterName("AnimatedTranslateTransform", translateTransform);
            Storyboard.SetTargetName(animatedTranslation, "AnimatedTranslateTransform");
            Storyboard.SetTargetProperty(animatedTranslation, new PropertyPath(TranslateTransform.XProperty));

            this.translationStoryboard.RepeatBehavior = RepeatBehavior.Forever;
            this.translationStoryboard.Children.Add(animatedTranslation);
            // Begin with true makes the storyboard controllable, which the later Pause and Resume
            // calls on the same control need.
            this.translationStoryboard.Begin(this, true);
        }

        private void PauseTranslationStoryboard()
        {
            this.translationStoryboard.Pause(this);
        }

        private void ResumeTranslationStoryboard()
        {
            this.translationStoryboard.Resume(this);
        }
    }
}

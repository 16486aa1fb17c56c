/*
 * Runs a four-screen setup wizard: terms, folder choice, copying, and a result screen. The page
 * field records the current screen: Show swaps the visible panels and resets the Next button for
 * it, and Next_Click decides what to do by switching on it. A language change goes through
 * POV.Loc, then Relabel rewrites the fixed strings and the current page is shown again. The
 * installing flag links the awaited copy to OnClosing so the window cannot close mid-copy, and
 * failed decides whether the Done screen offers Back or a launch. SavePreviews drives the same
 * Show calls to capture each screen as a PNG.
 */
namespace POVSetup;

using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// The setup screens.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Which screen we are on.</summary>
    enum Page
    {
        /// <summary>Read and agree to the terms.</summary>
        Terms = 0,
        /// <summary>Choose where to install.</summary>
        Folder = 1,
        /// <summary>Copying files.</summary>
        Installing = 2,
        /// <summary>Installed (or it went wrong).</summary>
        Done = 3,
    }

    /// <summary>
    /// Starts at the enum's default, Terms, until the constructor calls Show.
    /// </summary>
    Page page;
    /// <summary>
    /// Holds the last path that Normalize accepted; an unparsable entry leaves the previous value
    /// here while Next is disabled.
    /// </summary>
    string folder = Installer.DefaultFolder;
    /// <summary>
    /// installing is true only while RunAsync is awaited; failed is set after each copy and cleared
    /// by Back.
    /// </summary>
    bool installing, failed;

    public MainWindow()
    {
        InitializeComponent();

        // Turns Windows line endings into plain newlines and drops leading and trailing blank
        // space.
        TermsText.Text = Installer.Terms().Replace("\r\n", "\n").Trim();
        // Any Folder_Changed raised here does nothing, because page is still Terms.
        FolderBox.Text = Installer.DefaultFolder;

        // The first choice follows the PC's language and is named after the language it
        // resolves to; every other choice names its language in that language.
        LanguageBox.Items.Add(new ComboBoxItem
        {
            Content = NativeName(POV.Loc.Resolve(System.Globalization.CultureInfo.CurrentUICulture.Name, POV.Loc.Languages)),
            Tag = "",
        });
        // Each real language item carries its code in Tag, while the first item's empty Tag stands
        // for following the PC.
        foreach (var code in POV.Loc.Languages)
            LanguageBox.Items.Add(new ComboBoxItem { Content = NativeName(code), Tag = code });
        LanguageBox.SelectedIndex = 0;

        // Relabel and Show run explicitly here so the window is labelled even if no selection
        // change reaches Language_Changed.
        Relabel();
        Show(Page.Terms);
    }

    /// <summary>The language chosen on this screen, or "" for whichever most closely matches the PC.</summary>
    public string ChosenLanguage => (LanguageBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>Choose a language the way a click would.</summary>
    public void UseLanguage(string code)
    {
        // Matches on Tag, so "" picks the follow-the-PC item and a code not in the list leaves the
        // selection as it was.
        foreach (ComboBoxItem item in LanguageBox.Items)
            if ((string)item.Tag == code) LanguageBox.SelectedItem = item;
    }

    void Language_Changed(object sender, SelectionChangedEventArgs? e)
    {
        // Selection events can fire while InitializeComponent is still building the named
        // elements.
        if (!IsInitialized || TitleText is null) return; // the window is not ready yet
        POV.Loc.Use(ChosenLanguage);
        Relabel();
        // Re-showing the same page refreshes the step text and Next caption, which Relabel does
        // not set.
        Show(page);
    }

    /// <summary>The language's own name for itself, starting with a capital.</summary>
    static string NativeName(string code)
    {
        try
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo(code);
            // Capitalises with the culture's own casing rules, so a native name like "français"
            // becomes "Français"; a code with no known culture is shown as the raw code.
            return char.ToUpper(culture.NativeName[0], culture) + culture.NativeName[1..];
        }
        catch (System.Globalization.CultureNotFoundException) { return code; }
    }

    /// <summary>Put every string, and how the window reads, in the chosen language.</summary>
    void Relabel()
    {
        POV.Loc.ApplyTo(Application.Current.Resources);
        FlowDirection = POV.Loc.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Sets the window's language so WPF formats and lays out text for the chosen culture.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(POV.Loc.CultureName);

        Title = TitleText.Text = POV.Loc.T("installer.title");
        CloseButton.ToolTip = POV.Loc.T("installer.close");
        TermsTitle.Text = POV.Loc.T("installer.terms.title");
        TermsSub.Text = POV.Loc.T("installer.terms.sub");
        AgreeBox.Content = POV.Loc.T("installer.terms.agree");
        FolderTitle.Text = POV.Loc.T("installer.folder.title");
        FolderSub.Text = POV.Loc.T("installer.folder.sub");
        FolderLabel.Text = POV.Loc.T("installer.folder.label");
        BrowseButton.Content = POV.Loc.T("installer.browse");
        ShortcutBox.Content = POV.Loc.T("installer.desktop.shortcut");
        StartupBox.Content = POV.Loc.T("installer.start.with.windows");
        InstallTitle.Text = POV.Loc.T("installer.installing.title");
        LaunchBox.Content = POV.Loc.T("installer.start.now");
        BackButton.Content = POV.Loc.T("installer.back");

        if (page == Page.Folder) UpdateFolder(); // the note and space are words too
    }

    void Show(Page next)
    {
        page = next;
        TermsPage.Visibility = next == Page.Terms ? Visibility.Visible : Visibility.Collapsed;
        FolderPage.Visibility = next == Page.Folder ? Visibility.Visible : Visibility.Collapsed;
        InstallPage.Visibility = next == Page.Installing ? Visibility.Visible : Visibility.Collapsed;
        DonePage.Visibility = next == Page.Done ? Visibility.Visible : Visibility.Collapsed;

        // Only the first two screens show a step label; the others clear it.
        StepText.Text = next == Page.Terms ? POV.Loc.T("installer.step.1") : next == Page.Folder ? POV.Loc.T("installer.step.2") : "";
        // Back shows on the folder screen and, after a failure, on Done, where it returns to the
        // folder screen.
        BackButton.Visibility = next == Page.Folder || (next == Page.Done && failed) ? Visibility.Visible : Visibility.Collapsed;
        // Pairs with OnClosing: the close button is off while files are being copied.
        CloseButton.IsEnabled = next != Page.Installing;

        switch (next)
        {
            case Page.Terms:
                NextButton.Content = POV.Loc.T("installer.next");
                // Next stays off until the terms are accepted; Agree_Changed keeps it in step
                // afterwards.
                NextButton.IsEnabled = AgreeBox.IsChecked == true;
                break;

            case Page.Folder:
                NextButton.Content = POV.Loc.T("installer.install");
                // UpdateFolder decides whether Next is enabled for this screen.
                UpdateFolder();
                break;

            case Page.Installing:
                NextButton.IsEnabled = false;
                NextButton.Content = POV.Loc.T("installer.installing");
                break;

            case Page.Done:
                NextButton.IsEnabled = true;
                NextButton.Content = failed ? POV.Loc.T("installer.close") : POV.Loc.T("installer.finish");
                break;
        }
    }

    #region Chrome

    void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Buttons on the bar keep their clicks; anywhere else drags the window.
        if (e.OriginalSource is not Button) DragMove();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    #endregion

    #region Terms

    void Agree_Changed(object sender, RoutedEventArgs e)
    {
        // Only the terms screen lets the checkbox drive Next; on other screens Next belongs to
        // folder checks or the install state.
        if (page == Page.Terms) NextButton.IsEnabled = AgreeBox.IsChecked == true;
    }

    #endregion

    #region Folder

    void Back_Click(object sender, RoutedEventArgs e)
    {
        // Clearing failed first makes Show hide Back again on the folder screen.
        failed = false;
        Show(Page.Folder);
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = POV.Loc.T("installer.choose.folder"),
        };
        // Opens the dialog in the parent of the current folder, e.g. C:\Apps\POV starts in
        // C:\Apps; a root path has no parent and gets the dialog's default.
        if (Directory.Exists(Path.GetDirectoryName(folder)))
            dialog.InitialDirectory = Path.GetDirectoryName(folder);

        // The pick goes into the text box, not straight into folder; folder changes only when
        // UpdateFolder next reads the box.
        if (dialog.ShowDialog(this) == true)
            FolderBox.Text = Installer.Normalize(dialog.FolderName);
    }

    void Folder_Changed(object sender, TextChangedEventArgs? e)
    {
        if (page == Page.Folder) UpdateFolder();
    }

    void UpdateFolder()
    {
        // These three exception types mark malformed text, which disables Next and keeps the old
        // folder value.
        try { folder = Installer.Normalize(FolderBox.Text); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            FolderError.Text = POV.Loc.T("installer.invalid.path");
            FolderNote.Text = "";
            NextButton.IsEnabled = false;
            return;
        }

        // Check gives null for a usable folder, otherwise the message to show.
        var problem = Installer.Check(folder);
        FolderError.Text = problem ?? "";
        NextButton.IsEnabled = problem is null;

        // Builds e.g. the install-in sentence, then "  ·  " plus free space, then a permission
        // note when elevation is needed.
        FolderNote.Text = problem is null
            ? POV.Loc.F("installer.will.install.in", folder) + FreeSpace(folder) +
              (Installer.NeedsElevation(folder) ? POV.Loc.T("installer.needs.permission") : "")
            : "";
    }

    /// <summary>How much room is left where we would put things.</summary>
    static string FreeSpace(string path)
    {
        try
        {
            // Takes the drive root of the normalised path, e.g. C:\Apps\POV gives C:\.
            var drive = new DriveInfo(Path.GetPathRoot(path)!);
            // Divides bytes by 1e9 for decimal gigabytes, e.g. 123456789012 bytes becomes
            // 123.456789012, and formatting is left to the localized string.
            return drive.IsReady ? "  ·  " + POV.Loc.F("installer.free.on", drive.AvailableFreeSpace / 1e9, drive.Name) : "";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { return ""; }
    }

    #endregion

    #region Install

    async void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (page)
        {
            case Page.Terms:
                Show(Page.Folder);
                break;

            case Page.Folder:
                // Set before anything else so OnClosing refuses to close from here on.
                installing = true;

                // Remember the choice before anything can go wrong and close the window.
                Installer.SaveChoices(StartupBox.IsChecked == true, ChosenLanguage);

                Show(Page.Installing);
                InstallStatus.Text = POV.Loc.T("installer.getting.ready");

                // Dispatcher.Invoke runs each progress text update on the UI thread, whichever
                // thread reports it.
                var error = await Installer.RunAsync(folder,
                    text => Dispatcher.Invoke(() => InstallStatus.Text = text));

                installing = false;
                // RunAsync returns null on success, otherwise the message shown on the Done
                // screen.
                failed = error != null;

                // Called only after a successful copy, with whether the shortcut box is ticked.
                if (!failed) Installer.DesktopShortcut(ShortcutBox.IsChecked == true);

                if (failed)
                {
                    DoneIcon.Text = "\uE783";
                    DoneIcon.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
                    DoneTitle.Text = POV.Loc.T("installer.failed.title");
                    DoneText.Text = error;
                    LaunchBox.Visibility = Visibility.Collapsed;
                }
                else
                {
                    DoneIcon.Text = "\uE73E";
                    DoneIcon.Foreground = (System.Windows.Media.Brush)FindResource("Accent");
                    DoneTitle.Text = POV.Loc.T("installer.done.title");
                    DoneText.Text = POV.Loc.T("installer.done.text");
                    LaunchBox.Visibility = Visibility.Visible;
                }

                Show(Page.Done);
                break;

            case Page.Done:
                // Launches only after a success with the box ticked; both outcomes then close the
                // window.
                if (!failed && LaunchBox.IsChecked == true) Installer.Launch(folder);
                Close();
                break;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (installing) e.Cancel = true; // closing now leaves the files half-copied
        base.OnClosing(e);
    }

    #endregion

    #region Screen shots for the site and for review

    /// <summary>
    /// Writes a PNG of each screen into <paramref name="directory"/> by walking the
    /// window through the real pages.
    /// </summary>
    public void SavePreviews(string directory)
    {
        Directory.CreateDirectory(directory);
        // Ticking the box makes the terms capture show an enabled Next button.
        AgreeBox.IsChecked = true;

        foreach (var (name, setup) in new (string, Action)[]
        {
            ("1-terms", () => Show(Page.Terms)),
            ("2-folder", () => { Show(Page.Folder); }),
            ("3-installing", () => { InstallStatus.Text = POV.Loc.T("installer.installing.status"); Show(Page.Installing); }),
            ("4-done", () => { DoneTitle.Text = POV.Loc.T("installer.done.title"); DoneText.Text = POV.Loc.T("installer.done.text"); Show(Page.Done); }),
        })
        {
            setup();
            UpdateLayout();
            // Waiting for ApplicationIdle lets pending layout and rendering finish before the
            // capture.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            var shown = (FrameworkElement)Content;
            // 96 DPI makes one bitmap pixel equal one device-independent unit of the window's
            // content.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)shown.ActualWidth, (int)shown.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

            if (FlowDirection == FlowDirection.RightToLeft)
            {
                // RenderTargetBitmap ignores FlowDirection, so a captured right-to-left window
                // comes out mirrored. Mirror the picture so what is saved is what a person sees.
                var drawing = new System.Windows.Media.DrawingVisual();
                using (var context = drawing.RenderOpen())
                {
                    // The matrix maps x to width minus x, e.g. with width 800, x 0 lands at 800,
                    // flipping the picture horizontally.
                    context.PushTransform(new System.Windows.Media.MatrixTransform(-1, 0, 0, 1, shown.ActualWidth, 0));
                    context.DrawRectangle(new System.Windows.Media.VisualBrush(shown), null, new Rect(0, 0, shown.ActualWidth, shown.ActualHeight));
                }
                bitmap.Render(drawing);
            }
            else bitmap.Render(shown);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // File.Create overwrites any earlier capture with the same name, e.g. 1-terms.png.
            using var stream = File.Create(Path.Combine(directory, name + ".png"));
            encoder.Save(stream);
        }
    }

    #endregion
}

/*
 * Shows update status and puts either a restart button or a check-now button in the given holder;
 * a check starts as soon as the panel is built.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace POV;

public sealed partial class SettingsView : UserControl
{
    private TextBlock UpdateControls(ContentControl holder, Updater updates)
    {
        var status = Ui.BodyText("");
        void Show()
        {
            status.Text = updates.Status;
            // Show runs again after each check, so the holder switches to the restart button once
            // ReadyVersion is set.
            holder.Content = updates.ReadyVersion != null
                ? (object)Ui.Button(Loc.T("settings.restart.to.update"), null, "AccentButton", () => { (System.Windows.Application.Current as App)?.RestartToUpdate(); })
                : Ui.Outline(Loc.T("settings.check.now"), async () => { status.Text = Loc.T("settings.checking.for.updates"); await updates.CheckAsync(); Show(); });
        }
        async void Check() { status.Text = Loc.T("settings.checking.for.updates"); await updates.CheckAsync(); Show(); }
        Check();
        return status;
    }
}

/*
 * Shows a fixed-size dark dialog with a setup guide and buttons that open two driver release pages
 * or close the window. The guide text is built from localized strings into a read-only rich text
 * box. The constructor creates and wires every control, but the text is filled in only when the
 * form is first shown. Both page buttons go through TryOpenUrl, which reports a failure in an
 * error box instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace BrivaNix;

/// <summary>
/// Setup / helper window.
/// Current content: HidHide + ViGEmBus setup guide.
/// </summary>
sealed class SetupGuideForm : Form
{
    private readonly RichTextBox _rt;
    private readonly Button _btnHidHide;
    private readonly Button _btnViGEm;
    private readonly Button _btnClose;

    /// <summary>
    /// These constants are passed to the shell exactly as written, with no checking, so each must
    /// stay a complete address the default handler can open.
    /// </summary>
    private const string HidHideReleasesUrl = "https://github.com/nefarius/HidHide/releases";
    private const string ViGEmBusReleasesUrl = "https://github.com/nefarius/ViGEmBus/releases";

    public SetupGuideForm()
    {
        Font = new Font("Segoe UI", 10f);
        BackColor = Color.Black;
        ForeColor = Color.Gainsboro;

        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 560);
        Text = Strings.SetupGuideTitle;
        TopMost = false;
        ShowInTaskbar = false;
        ShowIcon = false;

        // With DetectUrls off the guide is plain text with no clickable links, and with TabStop
        // off keyboard focus moves only among the three buttons.
        _rt = new RichTextBox
        {
            Location = new Point(14, 14),
            Size = new Size(732, 456),
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(18, 18, 18),
            ForeColor = Color.Gainsboro,
            Font = new Font("Segoe UI", 10f),
            DetectUrls = false,
            TabStop = false
        };

        _btnHidHide = new Button
        {
            Location = new Point(14, 486),
            Size = new Size(220, 38),
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro,
            FlatStyle = FlatStyle.Flat,
            Text = Strings.SetupGuideButtonOpenHidHide
        };
        _btnHidHide.FlatAppearance.BorderColor = Color.DimGray;
        // Each button's handler captures its own constant, so the two page buttons share no state
        // beyond TryOpenUrl itself.
        _btnHidHide.Click += (_, __) => TryOpenUrl(HidHideReleasesUrl);

        _btnViGEm = new Button
        {
            Location = new Point(244, 486),
            Size = new Size(240, 38),
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro,
            FlatStyle = FlatStyle.Flat,
            Text = Strings.SetupGuideButtonOpenViGEmBus
        };
        _btnViGEm.FlatAppearance.BorderColor = Color.DimGray;
        _btnViGEm.Click += (_, __) => TryOpenUrl(ViGEmBusReleasesUrl);

        _btnClose = new Button
        {
            Location = new Point(606, 486),
            Size = new Size(140, 38),
            BackColor = Color.FromArgb(55, 55, 55),
            ForeColor = Color.Gainsboro,
            FlatStyle = FlatStyle.Flat,
            Text = Strings.SetupGuideClose
        };
        _btnClose.FlatAppearance.BorderColor = Color.DimGray;
        _btnClose.Click += (_, __) => Close();

        Controls.Add(_rt);
        Controls.Add(_btnHidHide);
        Controls.Add(_btnViGEm);
        Controls.Add(_btnClose);

        // The box stays empty until the form first appears, and because Shown fires once per form
        // instance, the guide is built a single time per window.
        Shown += (_, __) => RefreshGuideText();
    }

    private void RefreshGuideText()
    {
        // Each section has a title prefixed with "■ " and ends with a blank line. Required items
        // use "- " bullets, and steps are appended in the fixed order 1, 1b, then 2 through 7.
        var sb = new StringBuilder();
        sb.AppendLine(Strings.SetupGuideIntro);
        sb.AppendLine();

        sb.AppendLine("■ " + Strings.SetupGuideSectionUsageWarning);
        sb.AppendLine(Strings.SetupGuideUsageWarning);
        sb.AppendLine();

        sb.AppendLine("■ " + Strings.SetupGuideSectionRecommendation);
        sb.AppendLine(Strings.SetupGuideRecommendation);
        sb.AppendLine();

        sb.AppendLine("■ " + Strings.SetupGuideSectionRequired);
        sb.AppendLine("- " + Strings.SetupGuideRequiredItemHidHide);
        sb.AppendLine("- " + Strings.SetupGuideRequiredItemViGEmBus);
        sb.AppendLine();

        sb.AppendLine("■ " + Strings.SetupGuideSectionSteps);
        sb.AppendLine(Strings.SetupGuideStep1);
        sb.AppendLine(Strings.SetupGuideStep1b);
        sb.AppendLine(Strings.SetupGuideStep2);
        sb.AppendLine(Strings.SetupGuideStep3);
        sb.AppendLine(Strings.SetupGuideStep4);
        sb.AppendLine(Strings.SetupGuideStep5);
        sb.AppendLine(Strings.SetupGuideStep6);
        sb.AppendLine(Strings.SetupGuideStep7);
        sb.AppendLine();

        sb.AppendLine("■ " + Strings.SetupGuideSectionNotes);
        sb.AppendLine(Strings.SetupGuideRecovery);

        // Assigning Text replaces any earlier content of the box in one step.
        _rt.Text = sb.ToString();
    }

    private void TryOpenUrl(string url)
    {
        try
        {
            // UseShellExecute must be true so the address goes to its default handler; with it
            // false, Process.Start would treat the string as a program to run and fail.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // The address and the exception message, joined by a blank line, fill the single
            // format placeholder, and passing this as owner keeps the error box modal to the
            // guide.
            MessageBox.Show(
                this,
                string.Format(Strings.SetupGuideOpenUrlFailedMessage, url + "\n\n" + ex.Message),
                Strings.SetupGuideOpenUrlFailedTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}

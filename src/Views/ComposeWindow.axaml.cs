/*
 * Runs the message-writing window: on first open it wires address suggestions, loads the initial
 * body and signature into the HTML editor and starts a 20-second autosave timer. Sending, saving a
 * draft and discarding all read the body from the editor and hand it to the view model. Each path
 * that succeeds sets a force-close flag before closing, so the closing handler does not ask again.
 * Closing with unsaved changes turns into a save, don't save or cancel choice. Files come in by
 * drag and drop or a picker, and plugin buttons get a context that reads and writes the same view
 * model and editor.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Burgbote.Controls;
using Burgbote.Plugins;
using Burgbote.Services;
using Burgbote.ViewModels;

namespace Burgbote.Views;

/// <summary>
/// Schreibfenster: Empfänger, Absender, Betreff, Formatleiste und der HTML-Editor,
/// in dem auch die Signatur steht.
/// </summary>
public partial class ComposeWindow : Window
{
    /// <summary>
    /// Each tick calls AutoSave; the timer starts at the end of the first Opened and stops on
    /// Closed.
    /// </summary>
    private readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Set just before a deliberate Close so OnClosing lets the window go; without it, the Close
    /// called from inside OnClosing would show the dialog again.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Keeps the setup in OnOpened to one run per window, so editor and view model handlers are
    /// never attached twice.
    /// </summary>
    private bool _initialized;

    public ComposeWindow()
    {
        InitializeComponent();

        Opened += OnOpened;
        Closing += OnClosing;
        Closed += (_, _) => _autosave.Stop();
        KeyDown += OnKeyDown;

        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Only drags that carry files get the copy effect; anything else is refused.
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var files = e.Data.GetFiles();
            if (files == null) return;
            var n = 0;
            // Entries without a local path, or whose file does not exist, are skipped and not
            // counted.
            foreach (var f in files)
                if (f.TryGetLocalPath() is { } path && File.Exists(path))
                {
                    Vm.AddFile(path);
                    n++;
                }
            // Example: dropping three files, one without a local path, gives "2 Dateien
            // angehängt"; if nothing was counted, the status stays as it was.
            if (n > 0) Vm.Status = n == 1 ? "1 Datei angehängt" : $"{n} Dateien angehängt";
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        _autosave.Tick += (_, _) => AutoSave();
    }

    /// <summary>
    /// DataContext must already be a ComposeViewModel when any handler runs; otherwise this cast
    /// throws.
    /// </summary>
    private ComposeViewModel Vm => (ComposeViewModel)DataContext!;

    private void OnOpened(object? sender, EventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
        WindowHelpers.FitToScreen(this);
        SetupAddressBox(ToBox);
        SetupAddressBox(CcBox);
        SetupAddressBox(BccBox);
        Toolbar.Editor = Editor;
        Editor.Placeholder = null;

        Editor.SetHtml(Vm.InitialBodyHtml);
        if (Vm.InsertSignatureOnOpen && Vm.CurrentSignatureHtml.Length > 0)
            Editor.ReplaceSignature(Vm.CurrentSignatureHtml);
        Editor.MoveCaretToStart();

        // Subscribed only after the body and signature are in place, so loading them does not
        // count as a user change.
        Editor.DocumentChanged += (_, _) => Vm.MarkDirty();
        // Wechselt man die Absenderadresse, wird die Signatur im Editor ausgetauscht.
        Vm.SignatureChanged += html => Editor.ReplaceSignature(html);
        // Called once the editor holds its initial content and the editor and signature handlers
        // are attached.
        Vm.FinishLoading();
        _autosave.Start();

        AddPluginCommands();

        // Leeres Feld: die Empfängeradresse eingeben lassen. Vorausgefüllt (zuweisen/weiterleiten):
        // gleich in den Text springen.
        if (string.IsNullOrWhiteSpace(Vm.To))
            ToBox.Focus(NavigationMethod.Unspecified);
        else
            Editor.Focus(NavigationMethod.Unspecified);
    }

    /// <summary>
    /// Trennzeichen zwischen Adressen: Komma oder Semikolon ergänzt eine weitere Adresse.
    /// Die Vorschläge aus dem Adressbuch treffen Name, Adresse und Firma.
    /// </summary>
    private static readonly char[] Separators = [',', ';'];

    private void SetupAddressBox(AutoCompleteBox box)
    {
        // Without contacts, the three boxes stay plain text fields with no suggestions.
        if (Vm.Contacts == null) return;
        box.ItemsSource = Vm.Contacts.All;
        box.MinimumPrefixLength = 1;
        box.MinimumPopulateDelay = TimeSpan.FromMilliseconds(120);
        box.FilterMode = AutoCompleteFilterMode.Custom;
        box.ItemFilter = (search, item) =>
        {
            if (item is not Contact c) return false;
            var token = LastToken(search);
            // Right after a comma or semicolon the token is empty, so no suggestions appear.
            if (token.Length == 0) return false;
            return c.Email.Contains(token, StringComparison.OrdinalIgnoreCase)
                || c.Name.Contains(token, StringComparison.OrdinalIgnoreCase)
                || c.Company.Contains(token, StringComparison.OrdinalIgnoreCase);
        };
        // Ein gewählter Vorschlag ersetzt nur die zuletzt begonnene Adresse.
        box.TextSelector = (search, itemText) =>
        {
            search ??= "";
            int cut = search.LastIndexOfAny(Separators);
            return (cut >= 0 ? search[..(cut + 1)] + " " : "") + itemText + "; ";
        };
    }

    private static string LastToken(string? text)
    {
        text ??= "";
        int cut = text.LastIndexOfAny(Separators);
        return (cut >= 0 ? text[(cut + 1)..] : text).Trim();
    }

    private void AutoSave()
    {
        // Reads the editor HTML only when the view model reports something to save.
        if (Vm.NeedsAutosave)
            Vm.AutoSave(Editor.GetHtml());
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+Enter sends and Ctrl+S saves a draft; other keys stay unhandled.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (ctrl && e.Key == Key.Enter)
        {
            e.Handled = true;
            await SendAsync();
        }
        else if (ctrl && e.Key == Key.S)
        {
            e.Handled = true;
            await Vm.SaveDraftAsync(Editor.GetHtml());
        }
    }

    private async void OnSend(object? sender, RoutedEventArgs e) => await SendAsync();

    private async Task SendAsync()
    {
        // Stops a second send while one is running, whether it comes from the shortcut or the
        // button.
        if (Vm.IsSending) return;
        // The window closes only when sending reports success; otherwise it stays open with its
        // content.
        if (await Vm.SendAsync(Editor.GetHtml()))
        {
            _forceClose = true;
            Close();
        }
    }

    private async void OnSaveDraft(object? sender, RoutedEventArgs e)
        => await Vm.SaveDraftAsync(Editor.GetHtml());

    private async void OnDiscard(object? sender, RoutedEventArgs e)
    {
        // Asks for confirmation only when there are unsaved changes.
        if (Vm.IsDirty && !await Dialogs.ConfirmAsync(this, "Verwerfen", "Änderungen an dieser Nachricht verwerfen?"))
            return;
        Vm.DiscardLocal();
        _forceClose = true;
        Close();
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_forceClose || !Vm.IsDirty) return;
        // The close is always cancelled before the dialog is awaited. After the choice, Close runs
        // again with _forceClose set. "Abbrechen", or any other result, leaves the window open.
        e.Cancel = true;
        var save = await Dialogs.ChoiceAsync(this, "Burgbote",
            "Möchten Sie die Änderungen an dieser Nachricht als Entwurf speichern?",
            new[] { "Speichern", "Nicht speichern", "Abbrechen" });
        switch (save)
        {
            case 0:
                // If the draft cannot be saved, the window stays open.
                if (await Vm.SaveDraftAsync(Editor.GetHtml()))
                {
                    _forceClose = true;
                    Close();
                }
                break;
            case 1:
                Vm.DiscardLocal();
                _forceClose = true;
                Close();
                break;
        }
    }

    private async void OnAddAttachment(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            { Title = "Datei anfügen", AllowMultiple = true });
        // Unlike a drop, this path does not check that the files exist and sets no status.
        foreach (var f in files)
            if (f.TryGetLocalPath() is { } path) Vm.AddFile(path);
    }

    private void OnRemoveAttachment(object? sender, RoutedEventArgs e)
    {
        // The remove button sits in an attachment row, so its DataContext is that attachment.
        if ((sender as Control)?.DataContext is ComposeAttachment a) Vm.RemoveAttachment(a);
    }

    /// <summary>Schaltflächen der Plugins für das Schreibfenster anhängen.</summary>
    private void AddPluginCommands()
    {
        // Without plugin commands, neither the separator nor buttons are added.
        if (PluginHost.ComposeCommands.Count == 0) return;
        ComposeBar.Children.Add(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 1, Height = 22, Fill = AppTheme.Get("SeparatorBrush"),
            Margin = new Avalonia.Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center
        });
        // One context is shared by every plugin button of this window.
        var ctx = new ComposeContext(this);
        foreach (var (title, tooltip, run) in PluginHost.ComposeCommands)
        {
            var button = new Button { Content = title, Classes = { "cmd" } };
            if (tooltip != null) ToolTip.SetTip(button, tooltip);
            button.Click += async (_, _) =>
            {
                // Plugin failures are logged and shown in the status, so they do not escape the
                // async click handler.
                try { await run(ctx); }
                catch (Exception ex) { Log.Error("Plugin im Schreibfenster: " + title, ex); Vm.Status = "Plugin-Fehler: " + ex.Message; }
            };
            ComposeBar.Children.Add(button);
        }
    }

    private sealed class ComposeContext : IComposeContext
    {
        private readonly ComposeWindow _w;
        public ComposeContext(ComposeWindow w) => _w = w;
        public string To { get => _w.Vm.To; set => _w.Vm.To = value; }
        public string Subject { get => _w.Vm.Subject; set => _w.Vm.Subject = value; }
        public string GetBodyHtml() => _w.Editor.GetHtml();
        /// <summary>
        /// Marks the message dirty directly, so a body set by a plugin counts as an unsaved change.
        /// </summary>
        public void SetBodyHtml(string html) { _w.Editor.SetHtml(html); _w.Vm.MarkDirty(); }
        /// <summary>
        /// The view model's Original message; it can be null.
        /// </summary>
        public MimeKit.MimeMessage? ReplyTo => _w.Vm.Original;
        public Window Window => _w;
    }
}

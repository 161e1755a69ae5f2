/*
 * Builds the attachment area of the read view: a wrapping panel plus one button per attachment,
 * labelled from the inherited data context's FileName. Both a left click and the button's context
 * menu lead to the shared open, save and save-all handlers. A native struct layout for taskbar
 * flashing sits alongside.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Burgbote.Views;

public partial class MainWindow : Window
{
    // Taskleisten-Schimmern unter Windows.
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order so the struct matches the native
        /// layout when passed to Windows.
        /// </summary>
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags, uCount, dwTimeout;
    }

    // Anhänge in der Lesemaske: Schaltflächen im Umbruch.
    private static Panel CreateAttachmentsPanel()
    {
        return new WrapPanel();
    }

    // Ein Anhang: Klick öffnet, Kontextmenü öffnet oder speichert.
    private Control CreateAttachmentButton()
    {
        var button = new Button();
        // The binding has no explicit source, so FileName is read from the data context the button
        // inherits.
        button.Bind(ContentControl.ContentProperty, new Binding("FileName"));
        button.Click += OnOpenAttachment;
        // Only the right and bottom margins are set, which spaces wrapped buttons apart without a
        // gap at the left or top edge.
        button.Margin = new Thickness(0, 0, 6, 6);
        // Dynamic resource lookups let the brushes follow resource changes instead of staying
        // fixed at creation.
        button.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BarBrush"));
        button.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrushX"));
        button.BorderThickness = new Thickness(1);
        button.CornerRadius = new CornerRadius(4);
        ToolTip.SetTip(button, "Klicken zum Öffnen – Rechtsklick zum Speichern");

        var open = new MenuItem { Header = "Öffnen" };
        // This uses the same handler as the button's left click, so both ways of opening behave
        // identically.
        open.Click += OnOpenAttachment;
        var save = new MenuItem { Header = "Speichern unter …" };
        save.Click += OnSaveAttachment;
        var saveAll = new MenuItem { Header = "Alle Anhänge speichern …" };
        saveAll.Click += OnSaveAllAttachments;

        var menu = new ContextMenu();
        button.ContextMenu = menu;
        menu.Items.Add(open);
        menu.Items.Add(save);
        menu.Items.Add(saveAll);
        return button;
    }
}

using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AvControls = global::Avalonia.Controls;
using AvDialogs = global::Avalonia.Controls.ApplicationLifetimes;
using AvMarkup = global::Avalonia.Markup.Xaml;
using AvPlatform = global::Avalonia.Platform.Storage;

namespace Burgbote.Views;

public partial class MainWindow : AvControls.Window
{
    // Taskleisten-Schimmern unter Windows.
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        /// <summary>
        /// Sequential layout keeps these fields in declaration order so the struct can be passed to
        /// native code as is; reordering or inserting fields breaks that layout.
        /// </summary>
        public uint cbSize;
        /// <summary>
        /// nint tracks pointer size, so the struct is sized correctly in both 32-bit and 64-bit
        /// processes.
        /// </summary>
        public nint hwnd;
        public uint dwFlags, uCount, dwTimeout;
    }

    // Anhänge in der Lesemaske: Schaltflächen im Umbruch.
    private static AvControls.Panel CreateAttachmentsPanel()
    {
        // A WrapPanel moves buttons that don't fit onto a new row instead of clipping them.
        return new AvControls.WrapPanel();
    }

    // Ein Anhang: Klick öffnet, Kontextmenü öffnet oder speichert.
    private AvControls.Control CreateAttachmentButton()
    {
        var button = new AvControls.Button();
        // The label binds to FileName on the inherited DataContext, so each button shows its own
        // attachment's name.
        button.Bind(AvControls.ContentControl.ContentProperty, new Avalonia.Data.Binding("FileName"));
        button.Click += OnOpenAttachment;
        button.Margin = new Thickness(0, 0, 6, 6);
        // Dynamic resources follow theme changes at runtime; a missing key leaves the default
        // brush.
        button.Bind(AvControls.Primitives.TemplatedControl.BackgroundProperty,
            new AvMarkup.MarkupExtensions.DynamicResourceExtension("BarBrush"));
        button.Bind(AvControls.Primitives.TemplatedControl.BorderBrushProperty,
            new AvMarkup.MarkupExtensions.DynamicResourceExtension("BorderBrushX"));
        button.BorderThickness = new Thickness(1, 1, 1, 1);
        button.CornerRadius = new CornerRadius(4, 4, 4, 4);
        AvControls.ToolTip.SetTip(button, "Klicken zum Öffnen – Rechtsklick zum Speichern");

        var open = new AvControls.MenuItem { Header = "Öffnen" };
        // Clicking the button and choosing "Öffnen" both call the same handler, so the two paths
        // cannot diverge.
        open.Click += OnOpenAttachment;
        var save = new AvControls.MenuItem { Header = "Speichern unter …" };
        save.Click += OnSaveAttachment;
        var saveAll = new AvControls.MenuItem { Header = "Alle Anhänge speichern …" };
        saveAll.Click += OnSaveAllAttachments;

        var menu = new AvControls.ContextMenu();
        button.ContextMenu = menu;
        menu.Items.Add(open);
        menu.Items.Add(save);
        menu.Items.Add(saveAll);
        return button;
    }
}

/*
 * Wires a toggle button to reveal or hide a field's content. The TextBox overload maps the button
 * state to the password mask, and the general overload takes any visibility callback. Apply syncs
 * the callback, icon, accessible name and tooltip on every check change, and once at connect time
 * so the initial state matches.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Vault.Desktop;

/// <summary>
/// Verbindet einen Augen-Klapper-Schalter mit einem Passwortfeld im Strich-Stil.
/// </summary>
internal static class PasswordEye
{
    /// <summary>
    /// Shared, parsed once, and shown on the button while the field is hidden.
    /// </summary>
    private static readonly Geometry OpenEye = Geometry.Parse(
        "M1,12 C4,6 8,3 12,3 C16,3 20,6 23,12 C20,18 16,21 12,21 C8,21 4,18 1,12 Z " +
        "M3.3,12 C5.8,16.3 8.6,19 12,19 C15.4,19 18.2,16.3 20.7,12 C18.2,7.7 15.4,5 12,5 C8.6,5 5.8,7.7 3.3,12 Z " +
        "M12,8 A4,4 0 1 1 12,16 A4,4 0 1 1 12,8 Z " +
        "M12,10 A2,2 0 1 0 12,14 A2,2 0 1 0 12,10 Z");

    /// <summary>
    /// Icon shown while the field content is visible.
    /// </summary>
    private static readonly Geometry CrossedEye = Geometry.Parse(
        "M2,3 L3.4,1.6 L22.4,20.6 L21,22 Z " +
        "M4,10 L5.5,11.5 L4,12 C7,16.5 9.5,19 12,19 C13.4,19 14.8,18.5 16.3,17.4 L17.7,18.8 C15.9,20.2 14,21 12,21 C7.8,21 4.1,17.4 1,12 C1.8,10.6 2.7,9.3 3.6,8.2 L5,9.6 Z " +
        "M8,4.2 C9.3,3.4 10.7,3 12,3 C16.2,3 19.9,6.6 23,12 C22.1,13.5 21.2,14.8 20.2,15.9 L18.8,14.5 C19.5,13.7 20.1,12.9 20.7,12 C17.7,7.4 14.9,5 12,5 C11.1,5 10.3,5.2 9.5,5.7 Z");

    internal static void Connect(TextBox input, ToggleButton button, string fieldName)
    {
        // '\0' turns masking off; any other state masks each character with a bullet.
        Connect(button, fieldName, shown => input.PasswordChar = shown ? '\0' : '●');
    }

    internal static void Connect(ToggleButton button, string fieldName, Action<bool> setVisible)
    {
        // Hit testing is disabled so clicks on the icon reach the button.
        var icon = new PathIcon
        {
            Width = 17,
            Height = 17,
            IsHitTestVisible = false
        };

        button.Content = icon;
        button.Width = 38;
        button.MinHeight = 34;
        button.Padding = new Avalonia.Thickness(0);
        button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        button.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
        button.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;

        button.IsCheckedChanged += (_, _) => Apply();
        // The immediate call applies the button's current state before any toggle happens.
        Apply();

        void Apply()
        {
            // Null, the indeterminate state, counts as hidden.
            var shown = button.IsChecked == true;
            setVisible(shown);
            icon.Data = shown ? CrossedEye : OpenEye;
            // The same label serves screen readers and the tooltip, and it names the action a
            // click performs.
            var label = shown ? $"{fieldName} verbergen" : $"{fieldName} anzeigen";
            AutomationProperties.SetName(button, label);
            ToolTip.SetTip(button, label);
        }
    }
}

/*
 * Modal picker that lists the given profiles and, when one is chosen by button or double-click,
 * sets SelectedProfile and a true DialogResult; closing it any other way leaves SelectedProfile
 * null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CyteLix.Core.Models;

namespace cytelix;

/// <summary>
/// 紐付けグループを選択させるダイアログ。
/// 選択結果は <see cref="SelectedProfile"/>（キャンセル時は null）。
/// </summary>
public partial class ProfilePickerWindow : Window
{
    /// <summary>選択されたプロファイル。キャンセル時は null。</summary>
    public Profile? SelectedProfile { get; private set; }

    public ProfilePickerWindow(IEnumerable<Profile> profiles)
    {
        InitializeComponent();
        List.ItemsSource = profiles.ToList();
        // Preselects the first profile so pressing Select straight away picks it.
        List.SelectedIndex = 0;
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is Profile profile)
        {
            SelectedProfile = profile;
            // Setting DialogResult to true closes the window and makes ShowDialog return true to
            // the caller.
            DialogResult = true;
        }
    }

    private void List_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (List.SelectedItem is Profile)
        {
            Select_Click(sender, e);
        }
    }
}

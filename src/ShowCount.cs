/*
 * Fills a page-size ComboBox and reads the chosen size back in its SelectionChanged handler. The
 * items are ints, so SelectedValue parses back to the same number.
 */
using System.Windows.Controls;

namespace Seltavio;

public class ShowCount
{
    /// <summary>
    /// 每页显示条数，默认100
    /// </summary>
    public void InitShowCount(ComboBox comboBox)
    {
        comboBox.ItemsSource = new[] { 50, 100, 200, 500, 1000 };
        comboBox.SelectedValue = 100;
    }

    public int SelectShowCount(object sender, SelectionChangedEventArgs e)
    {
        return int.Parse(((ComboBox)sender).SelectedValue.ToString()!);
    }
}

using System;
using System.Windows.Forms;

/// <summary>
/// A combo box whose drop-down list can be widened to show its widest item in full.
/// </summary>
internal sealed class DropDownAdjustingComboBox : ComboBox
{
    /// <summary>
    /// Never narrower than the box itself; the scroll bar is allowed for when the list scrolls.
    /// </summary>
    public void AdjustDropDownWidth()
    {
        int width = this.Width;
        int scrollBar = this.Items.Count > this.MaxDropDownItems ? SystemInformation.VerticalScrollBarWidth : 0;
        foreach (object item in this.Items)
        {
            width = Math.Max(width, TextRenderer.MeasureText(GetItemText(item), this.Font).Width + scrollBar);
        }
        this.DropDownWidth = width;
    }
}

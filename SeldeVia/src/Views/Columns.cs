/*
 * Lays out visible children in two columns once the width is finite and at least Breakpoint. The
 * attached Right property sends a child to the right column, each column stacks with Spacing, and
 * Gutter separates the columns with a 1-pixel divider in its middle. Narrower or unbounded widths
 * stack every left child and then every right child in one column and collapse the divider.
 * Measure and arrange apply the same Wide test so their layouts agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace SeldeVia.Views;
public sealed class Columns:Panel{
    /// <summary>
    /// Defaults to false, which places a child in the left column.
    /// </summary>
    public static readonly AttachedProperty<bool> RightProperty=
        AvaloniaProperty.RegisterAttached<Columns,Control,bool>("Right");
    public static void SetRight(Control control,bool value)=>control.SetValue(RightProperty,value);
    public static bool GetRight(Control control)=>control.GetValue(RightProperty);
    public double Spacing{get;set;}
    public double Gutter{get;set;}
    /// <summary>
    /// Defaults to 0, so any finite width counts as wide until it is set.
    /// </summary>
    public double Breakpoint{get;set;}
    private readonly Avalonia.Controls.Border _line;
    // The divider between the columns is a child of its own, skipped by Shown.
    public Columns(){_line=new Avalonia.Controls.Border{Classes={"rule"}};Children.Add(_line);}
    /// <summary>
    /// An infinite width, such as inside a horizontal scroller, counts as narrow and stacks.
    /// </summary>
    private bool Wide(double width)=>!double.IsInfinity(width)&&width>=Breakpoint;
    private IEnumerable<Control> Shown=>Children.Where(c=>!ReferenceEquals(c,_line)&&c.IsVisible);
    /// <summary>
    /// Keeps child order within each group, with left children placed before right ones.
    /// </summary>
    private IEnumerable<Control> Stacked=>Shown.Where(c=>!GetRight(c)).Concat(Shown.Where(GetRight));
    protected override Size MeasureOverride(Size available){
        _line.Measure(new Size(1,0));
        if(!Wide(available.Width)){
            double height=0,width=0;
            foreach(var child in Stacked){child.Measure(new Size(available.Width,double.PositiveInfinity));height+=child.DesiredSize.Height+Spacing;width=Math.Max(width,child.DesiredSize.Width);}
            // The trailing spacing is removed, so children of 40 and 60 with Spacing 10 give
            // 40+10+60+10-10 = 110. The width is the available width, or the widest child when the
            // width is unbounded.
            return new Size(double.IsInfinity(available.Width)?width:available.Width,Math.Max(0,height-Spacing));}
        // With a width of 820 and a Gutter of 20, each column is 400 wide.
        var columnWidth=(available.Width-Gutter)/2;double left=0,right=0;
        foreach(var child in Shown){child.Measure(new Size(columnWidth,double.PositiveInfinity));if(GetRight(child))right+=child.DesiredSize.Height+Spacing;else left+=child.DesiredSize.Height+Spacing;}
        return new Size(available.Width,Math.Max(0,Math.Max(left,right)-Spacing));
    }
    protected override Size ArrangeOverride(Size final){
        // The divider is arranged into an empty rect, so it takes no space when stacked.
        if(!Wide(final.Width)){double top=0;foreach(var child in Stacked){child.Arrange(new Rect(0,top,final.Width,child.DesiredSize.Height));top+=child.DesiredSize.Height+Spacing;}_line.Arrange(new Rect());return final;}
        var columnWidth=(final.Width-Gutter)/2;double left=0,right=0;
        foreach(var child in Shown){
            if(GetRight(child)){child.Arrange(new Rect(columnWidth+Gutter,right,columnWidth,child.DesiredSize.Height));right+=child.DesiredSize.Height+Spacing;}
            else{child.Arrange(new Rect(0,left,columnWidth,child.DesiredSize.Height));left+=child.DesiredSize.Height+Spacing;}
        }
        // The height is zero when either column is empty, so the divider shows only when both
        // columns have content.
        double height=left>0&&right>0?Math.Max(left,right)-Spacing:0;
        // The divider sits at the middle of the gutter rounded to a whole pixel, for example
        // 400+10 = 410.
        _line.Arrange(new Rect(Math.Round(columnWidth+Gutter/2),0,1,height));
        return final;
    }
}

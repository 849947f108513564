/*
 * Wraps caller-supplied option buttons in new panels, choosing between a one-button-per-row column
 * and a wrapping row depending on whether a section is compact. IsCompact decides the mode from
 * the section's width setting, and the two builders take that flag. The left/right builder reuses
 * the column builder for the compact case. Both builders change the alignment or margin of the
 * passed-in controls before adding them as children.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WELVALIX.Core.Instruments;

namespace WELVALIX.App.Views;

/// <summary>
/// Pure helpers that produce panel layouts for instrument sections in
/// either the compact (half-width) or the wide arrangement. They work on
/// caller-owned controls and return new panels.
/// </summary>
public static class CompactSectionLayout
{
	/// <summary>
	/// Returns <c>true</c> when <paramref name="section"/> should be rendered
	/// in the compact (half-width) preview layout.
	/// </summary>
	public static bool IsCompact(TileDef section) =>
		string.Equals(section.Width, "half", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Build a "stack-or-row" option-button container.
	/// * In compact mode: returns a vertical <see cref="StackPanel"/> with
	///   2-px spacing — every button on its own row, stretched across the
	///   available width.
	/// * Otherwise: returns a horizontal <see cref="WrapPanel"/> with the
	///   standard 4-px right gap between buttons.
	/// </summary>
	public static Panel BuildOptionButtonRow(
		IReadOnlyList<Control> buttons,
		bool compact)
	{
		// Compact layout: each button gets its own full-width row, 2 px apart.
		if (compact)
		{
			var col = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Spacing = 2,
				Margin = new Thickness(0, 2, 0, 0),
			};
			foreach (var b in buttons)
			{
				// Stretching makes every button fill the column width, so buttons of different
				// widths line up as equal-width rows.
				b.HorizontalAlignment = HorizontalAlignment.Stretch;
				col.Children.Add(b);
			}
			return col;
		}
		else
		{
			var wrap = new WrapPanel
			{
				Orientation = Orientation.Horizontal,
				Margin = new Thickness(0, 2, 0, 0),
				HorizontalAlignment = HorizontalAlignment.Stretch,
			};
			foreach (var b in buttons)
			{
				// The caller's margin is replaced: a 4 px gap to the right separates buttons, and
				// 2 px below keeps wrapped rows from touching.
				b.Margin = new Thickness(0, 0, 4, 2);
				wrap.Children.Add(b);
			}
			return wrap;
		}
	}

	/// <summary>
	/// Build a left + right pair. In compact mode the pair is stacked
	/// vertically (left above right) so each one keeps its own row.
	/// Otherwise they sit on the same row, left docked to the left edge and
	/// right docked to the right edge.
	/// </summary>
	public static Control BuildLeftRightOptionRow(Control left, Control right, bool compact)
	{
		if (compact)
		{
			// In compact mode the pair goes through the column builder, so both controls end up
			// stretched full width, left above right.
			return BuildOptionButtonRow(new[] { left, right }, compact: true);
		}
		var row = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
		left.HorizontalAlignment = HorizontalAlignment.Left;
		// Left is added first and docked left; right is the last child, which DockPanel lets fill
		// the remaining space by default, so its right alignment is what pins it to the far edge.
		DockPanel.SetDock(left, Avalonia.Controls.Dock.Left);
		right.HorizontalAlignment = HorizontalAlignment.Right;
		DockPanel.SetDock(right, Avalonia.Controls.Dock.Right);
		row.Children.Add(left);
		row.Children.Add(right);
		return row;
	}
}

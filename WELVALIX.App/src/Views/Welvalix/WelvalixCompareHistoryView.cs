/*
 * Shows the saved compare snapshots as a row of square thumbnails with date and time captions,
 * paged by however many cards fit the current width. Entries come from WelvalixCompareLog.List
 * newest-first, so _start counts back from the newest and each page is drawn oldest-left.
 * Subscribe runs on attach and hooks the log, timezone and recall stores plus the bounds
 * observable, each routed to the UI thread into Reload or Relayout; Unsubscribe removes them on
 * detach. Relayout rebuilds every card, Card shares decoded thumbnails through a cache keyed by
 * file and pixel size, and clicks toggle the recalled path held in WelvalixRecalledCompareStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WELVALIX.App.Theming;
using SkiaSharp;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>Horizontal, paginated strip of the persisted compare history. Cards are fixed
    /// squares sized from the height (minus the reserved caption); left/right nav columns of two
    /// stacked buttons page through the history. Card count fits whole cards, re-derived on resize
    /// and on the log/timezone/recall change signals.</summary>
    public sealed class WelvalixCompareHistoryView : UserControl
    {
        /// <summary>
        /// The four paging buttons; their IsEnabled is recomputed on every Relayout from _start,
        /// _perPage and the entry count.
        /// </summary>
        private readonly Button _prev;
        private readonly Button _next;
        private readonly Button _first;
        private readonly Button _last;
        private readonly StackPanel _strip;
        /// <summary>
        /// Newest-first, so a higher index is an older snapshot; replaced as a whole on each
        /// Reload.
        /// </summary>
        private IReadOnlyList<WelvalixCompareLog.Entry> _entries = Array.Empty<WelvalixCompareLog.Entry>();
        /// <summary>
        /// Decoded thumbnails keyed by file path plus pixel side; a failed decode is stored as
        /// null, so that file is not decoded again at that size.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _cache = new();
        private int _cacheSide;   // pixel side of the bitmaps currently held in _cache
        private int _start;      // index of the newest card shown; 0 = newest page
        /// <summary>
        /// Whole cards that fit the width, at least 1; Relayout recomputes it before the row is
        /// drawn, and the paging clicks use the latest value.
        /// </summary>
        private int _perPage = 1;
        /// <summary>
        /// Guards Subscribe so repeated attach events do not register the handlers twice.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Handlers are kept in fields so Unsubscribe can remove the same delegate instances that
        /// were added.
        /// </summary>
        private Action? _onChanged;
        private Action? _onTz;
        private Action? _onRecalled;
        private IDisposable? _boundsSub;

        public WelvalixCompareHistoryView()
        {
            _prev = Nav("◀");
            _next = Nav("▶");
            _first = Nav(DoubleChevron(pointRight: false));
            _last = Nav(DoubleChevron(pointRight: true));

            _strip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0)
            };

            Background = PillPalette.Brush("colourPanelBg");

            // Paging: prev/next step by one page; ◀◀ jumps to the oldest page, ▶▶ back to the newest.
            _prev.Click += (_, _) => { if (_start + _perPage < _entries.Count) { _start += _perPage; Relayout(); } };
            // Steps toward newer snapshots, clamped at 0 so a partial step lands on the newest
            // page. Example: _start 3 with _perPage 4 gives 0.
            _next.Click += (_, _) => { if (_start > 0) { _start = Math.Max(0, _start - _perPage); Relayout(); } };
            // The oldest page is aligned to the end of the list, so it is full whenever there are
            // at least _perPage entries. Example: 10 entries at 4 per page gives _start 6, showing
            // indices 6 to 9.
            _first.Click += (_, _) => { int t = Math.Max(0, _entries.Count - _perPage); if (t != _start) { _start = t; Relayout(); } };
            _last.Click += (_, _) => { if (_start != 0) { _start = 0; Relayout(); } };

            // Bar: chevrons left / strip centre / chevrons right.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("*"),
                Margin = new Thickness(0, 6, 0, 6)
            };
            // The left column pages toward older snapshots (◀ and ◀◀), the right column toward
            // newer ones.
            var left = NavColumn(_prev, _first);
            var right = NavColumn(_next, _last);
            Grid.SetColumn(left, 0);
            Grid.SetColumn(_strip, 1);
            Grid.SetColumn(right, 2);
            layout.Children.Add(left);
            layout.Children.Add(_strip);
            layout.Children.Add(right);
            Content = layout;

            // Store events and the bounds watcher are active only while the view is in the visual
            // tree.
            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        // Chevron chrome: plain Button with the inc/incbar classes.
        private static Button Nav(object content) => new Button
        {
            Content = content,
            Classes = { "inc", "incbar" },
            FontSize = 18,
            Padding = new Thickness(0),
            Width = 28,
            Background = PillPalette.Brush("colourButtonEdging"),
            Foreground = PillPalette.Brush("WelvalixWhite"),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        /// <summary>Solid double-chevron (two adjacent right- or left-pointing triangles
        /// sharing a point), 16×14 — a vector glyph so it stays crisp.</summary>
        private static Control DoubleChevron(bool pointRight) => new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(pointRight
                ? "M0,0 L8,7 L0,14 Z M8,0 L16,7 L8,14 Z"
                : "M8,0 L0,7 L8,14 Z M16,0 L8,7 L16,14 Z"),
            Fill = PillPalette.Brush("WelvalixWhite"),
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>A nav column: the two arrow buttons stacked with a small gap. A three-row
        /// grid so row 0 holds the upper button, row 2 the lower, and row 1 the gap.</summary>
        private static Control NavColumn(Button upper, Button lower)
        {
            var col = new Grid
            {
                RowDefinitions = new RowDefinitions("*,6,*")
            };
            Grid.SetRow(upper, 0);
            Grid.SetRow(lower, 2);
            col.Children.Add(upper);
            col.Children.Add(lower);
            return col;
        }

        private void Subscribe()
        {
            if (_subscribed) { return; }
            _subscribed = true;
            // Background threads may raise these — marshal to the UI thread.
            _onChanged = () => Dispatcher.UIThread.Post(() => { _start = 0; Reload(); });
            _onTz = () => Dispatcher.UIThread.Post(Relayout);
            _onRecalled = () => Dispatcher.UIThread.Post(Relayout);
            WelvalixCompareLog.Changed += _onChanged;
            WelvalixTimezoneStore.Instance.Changed += _onTz;
            WelvalixRecalledCompareStore.Instance.Changed += _onRecalled;
            // Every bounds change, including the first layout pass, re-derives the card side and
            // the page size.
            _boundsSub = this.GetObservable(BoundsProperty).Subscribe(new AnonymousObserver(Relayout));
            // Loads the list now; if the view has no size yet, Relayout returns early and the
            // bounds signal draws the cards later.
            Reload();
        }

        private void Unsubscribe()
        {
            if (_onChanged != null) { WelvalixCompareLog.Changed -= _onChanged; _onChanged = null; }
            if (_onTz != null) { WelvalixTimezoneStore.Instance.Changed -= _onTz; _onTz = null; }
            if (_onRecalled != null) { WelvalixRecalledCompareStore.Instance.Changed -= _onRecalled; _onRecalled = null; }
            _boundsSub?.Dispose();
            _boundsSub = null;
            _subscribed = false;
            // Detaching also clears any recalled snapshot, so a recall does not stay active after
            // the strip leaves the tree.
            WelvalixRecalledCompareStore.Instance.Clear();
        }

        private void Reload()
        {
            _entries = WelvalixCompareLog.List();
            // Keeps _start inside the new list. Example: with 5 entries, any _start above 4 falls
            // back to the newest page.
            if (_start > Math.Max(0, _entries.Count - 1)) { _start = 0; }
            Relayout();
        }

        private void Relayout()
        {
            double h = Bounds.Height;
            double w = Bounds.Width;
            // Before the first layout, or while collapsed, there is nothing to size against, so
            // the existing cards are left as they are.
            if (h <= 0 || w <= 0) { return; }
            // Square card sized by the height band minus the caption (clamped to a browsable
            // range); perPage counts whole cards across the width left by the nav columns.
            double side = Math.Clamp(h - 24 - 14, 40, 240);
            // The width kept outside the card row is fixed at 92. Example: height 150 gives side
            // 150 - 38 = 112, and width 600 gives span 508.
            double span = w - 92;
            // n cards with 8-pixel spacing need n*(side+8)-8, so adding 8 to span before dividing
            // counts exactly the cards that fit. Continuing the example: (508+8)/(112+8) = 4.3, so
            // 4 per page.
            _perPage = Math.Max(1, (int)((span + 8) / (side + 8)));
            // A shrunk list can leave _start past the end; going back to the newest page avoids
            // drawing an empty row.
            if (_start >= _entries.Count) { _start = 0; }

            _strip.Children.Clear();
            // Clickability: paged-up if older pages exist, paged-down if newer ones were paged-off.
            bool has = _start + _perPage < _entries.Count;
            bool next = _start > 0;
            _prev.IsEnabled = has;
            _first.IsEnabled = has;
            _next.IsEnabled = next;
            _last.IsEnabled = next;
            // With no entries both button conditions above are false, so all four buttons are
            // already disabled here.
            if (_entries.Count == 0)
            {
                _strip.Children.Add(new TextBlock
                {
                    Text = "No compares yet. Latch a golden with Compare, then probe parts.",
                    FontSize = 11,
                    Foreground = PillPalette.Brush("WelvalixLabelGrey"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }
            // Oldest of the page on the left, newest on the right; caption below each card.
            for (int i = Math.Min(_entries.Count, _start + _perPage) - 1; i >= _start; i--)
            {
                // The loop walks the page from its highest index down to _start. Example: 10
                // entries, _start 8 and _perPage 4 start at index 9, so the row is entry 9 and
                // then entry 8.
                _strip.Children.Add(Card(_entries[i], side));
            }
        }

        private Control Card(WelvalixCompareLog.Entry entry, double side)
        {
            // The key uses the rounded pixel side, so a resize that changes the side decodes new
            // thumbnails and the older sizes are released.
            int target = Math.Max(1, (int)Math.Round(side));
            if (target != _cacheSide)
            {
                foreach (var b in _cache.Values) { b?.Dispose(); }
                _cache.Clear();
                _cacheSide = target;
            }
            string key = entry.Path + "@" + target;
            if (!_cache.TryGetValue(key, out Bitmap? bmp))
            {
                bmp = LoadDownsampled(entry.Path, target);
                _cache[key] = bmp!;
            }

            // A null bitmap from a failed decode shows as an empty outlined square of the same
            // size, which keeps the row aligned.
            Control image = bmp == null
                ? new Border { Width = side, Height = side, BorderBrush = PillPalette.Brush("colourPillEdgingInactive"), BorderThickness = new Thickness(1) }
                : new Image { Source = bmp, Width = side, Height = side, Stretch = Stretch.Uniform };

            // Compared case-insensitively against the store's current path; the result stays fixed
            // until the next Relayout rebuilds this card.
            bool recalled = string.Equals(WelvalixRecalledCompareStore.Instance.Path, entry.Path, StringComparison.OrdinalIgnoreCase);
            // Highlight uses the button edging colour so the selection reads clearly; unselected
            // stays transparent.
            var border = new Border
            {
                Child = image,
                // Transparent when off, edging when selected, to keep layout constant.
                BorderBrush = recalled ? PillPalette.Brush("colourButtonEdging") : Brushes.Transparent,
                BorderThickness = new Thickness(2),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            var tipText = new StackPanel { Spacing = 4 };
            tipText.MaxWidth = 320;
            // Action tip, then the settings note.
            tipText.Children.Add(new TextBlock
            {
                Text = "Show this previous signature on the main scope. Click again (or press Compare) to clear it.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = PillPalette.Brush("WelvalixWhite")
            });
            tipText.Children.Add(new TextBlock
            {
                Text = "Note: previous comparison image V/R/F may differ from the current Live settings.",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold,
                Foreground = PillPalette.Brush("colourWELVALIXTraceLive")
            });
            ToolTip.SetTip(border, tipText);
            // The click only updates the store; the border colour changes when the store's Changed
            // signal reaches Relayout through Subscribe.
            border.PointerPressed += (_, _) => WelvalixRecalledCompareStore.Instance.Toggle(entry.Path);

            // Entries hold UTC and are converted when the card is built, so a timezone change
            // needs the Relayout that _onTz posts.
            var dt = WelvalixTimezoneStore.Instance.ToLocal(entry.Utc);
            var caption = new TextBlock
            {
                Text = $"{dt:yyyy-MM-dd}\n{dt:HH:mm:ss}",
                FontSize = 9,
                FontFamily = new FontFamily("Consolas"),
                TextAlignment = TextAlignment.Center,
                Foreground = PillPalette.Brush("WelvalixLabelGrey"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // Fixing the panel width to side stops the two-line caption from widening the card and
            // breaking the perPage arithmetic.
            var panel = new StackPanel { Width = side };
            panel.Children.Add(border);
            panel.Children.Add(caption);
            return panel;
        }

        /// <summary>Decode with pyramid shrink then one high-quality resize to the exact target,
        /// so the cached bitmap is the displayed resolution and the full-res SKBitmap is released.</summary>
        private static Bitmap? LoadDownsampled(string path, int target)
        {
            // A non-positive target yields no bitmap, which Card shows as an outlined empty
            // square.
            if (target <= 0) { return null; }
            try
            {
                using var source = SKBitmap.Decode(path);
                if (source == null) { return null; }
                var temps = new List<SKBitmap>();
                SKBitmap current = source;
                // Halving with high-quality filtering until the width is at most twice the target
                // keeps each shrink step small. Example: a 1000-wide source with target 112 goes
                // to 500, 250 and 125, then stops because 125 is not above 224.
                while (current.Width > target * 2)
                {
                    var next = current.Resize(new SKImageInfo(current.Width / 2, current.Height / 2), SKFilterQuality.High);
                    // If a halving step fails, the loop keeps the last good bitmap and goes on to
                    // the final resize.
                    if (next == null) { break; }
                    temps.Add(next);
                    current = next;
                }
                // The final step forces a target-by-target square; continuing the example, 125
                // becomes 112 by 112. If that resize fails, the last halved bitmap is used as it
                // is.
                SKBitmap final = current.Width != target
                    ? current.Resize(new SKImageInfo(target, target), SKFilterQuality.High) ?? current
                    : current;
                // Intermediate and final bitmaps go into temps for disposal; source is left out
                // because its using statement disposes it.
                if (!ReferenceEquals(final, current)) { temps.Add(final); }

                Bitmap bitmap;
                // Encoding to PNG and reading it back as an Avalonia Bitmap gives a UI-side copy
                // that is independent of every SkiaSharp bitmap, so all of them can be released.
                using (var image = SKImage.FromBitmap(final))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                using (var ms = new MemoryStream(data.ToArray()))
                {
                    bitmap = new Bitmap(ms);
                }
                foreach (var t in temps) { t.Dispose(); }
                return bitmap;
            }
            catch { return null; }
        }

        /// <summary>
        /// Adapts the bounds observable to a plain callback: each new Rect calls the action, the
        /// value itself is ignored, and errors or completion do nothing.
        /// </summary>
        private sealed class AnonymousObserver : IObserver<Rect>
        {
            private readonly Action _onNext;

            public AnonymousObserver(Action onNext)
            {
                _onNext = onNext;
            }

            public void OnNext(Rect value) => _onNext();

            public void OnError(Exception error) { }

            public void OnCompleted() { }
        }
    }
}

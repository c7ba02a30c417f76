using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Drasavex.New_Controls
{
    /// <summary>
    /// Attached text of the skin's TextBlocks. Tracking spaces the letters by that many ems
    /// (0.2 puts a fifth of the font size between letters); 0 shows the plain text.
    /// </summary>
    public static class AscText
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(AscText), new PropertyMetadata(null, OnChanged));

        public static readonly DependencyProperty TrackingProperty = DependencyProperty.RegisterAttached(
            "Tracking", typeof(double), typeof(AscText), new PropertyMetadata(0d, OnChanged));

        public static string GetText(TextBlock target) => (string)target.GetValue(TextProperty);

        public static void SetText(TextBlock target, string value) => target.SetValue(TextProperty, value);

        public static double GetTracking(TextBlock target) => (double)target.GetValue(TrackingProperty);

        public static void SetTracking(TextBlock target, double value) => target.SetValue(TrackingProperty, value);

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var block = (TextBlock)d;
            string text = GetText(block) ?? "";
            double tracking = GetTracking(block);
            block.Text = tracking > 0 ? "" : text;
            if (tracking <= 0) return;

            // One run a letter, with a gap of the tracking's width after each but the last.
            for (int i = 0; i < text.Length; i++)
            {
                block.Inlines.Add(new Run(text[i].ToString()));
                if (i < text.Length - 1)
                    block.Inlines.Add(new InlineUIContainer(new FrameworkElement { Width = tracking * block.FontSize }));
            }
        }
    }
}

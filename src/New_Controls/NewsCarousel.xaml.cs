/*
 * Builds a row of up to three clickable news cards once the control first loads. The loaded
 * handler awaits InitializeNews, which downloads a JSON feed from Settings.Default.newsArticleUrl
 * and fills the shared _newsItems list, then BuildCards reads that list, tops it up with community
 * link cards and turns each entry into a styled frame. Cards lift slightly on hover and open their
 * URL in the default browser on click, but only for absolute http or https links.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Drasavex;
using Drasavex.Properties;

namespace Drasavex.New_Controls
{
    public partial class NewsCarousel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Guards against a second load, since WPF raises Loaded again whenever the control is
        /// re-added to the visual tree.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Filled by InitializeNews and read by BuildCards; BuildCards must run after the download
        /// completes or the board shows only filler cards.
        /// </summary>
        private readonly List<NewsItem> _newsItems = new List<NewsItem>();

        /// <summary>
        /// Used for every ToUpper call so that accented Portuguese text is upper-cased by that
        /// culture's rules.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");
        private static readonly Brush Clara        = B("#EDE4D9");
        private static readonly Brush Tinta        = B("#06151E");
        private static readonly Brush Teal         = B("#009B8D");
        private static readonly Brush CardDark     = B("#EB06151E");
        private static readonly Brush Turquesa     = B("#0BF2E0");
        private static readonly Brush OuroTexto    = B("#FFD78D");
        private static readonly Brush W72          = B("#B8FFFFFF");
        private static readonly Brush TintaP       = B("#C706151E");
        private static readonly Brush OutlineLight = B("#47009B8D");
        private static readonly Brush OutlineDark  = B("#470BF2E0");
        // chips: teal-mid | turquoise | gold
        private static readonly Brush[] TagFills   = { B("#02B693"), B("#0BF2E0"), B("#F1CC33") };

        /// <summary>
        /// Parses a hex colour string such as "#AARRGGBB" or "#RRGGBB" into a brush and freezes it,
        /// so the shared static brushes are read-only and can be used across threads.
        /// </summary>
        private static Brush B(string hex)
        {
            SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        public class NewsItem
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public string Url { get; set; }
            public string Image { get; set; }
            public string Kicker { get; set; }
            public string Date { get; set; }
        }

        public NewsCarousel()
        {
            InitializeComponent();

            Loaded += NewsCarousel_Loaded;
        }

        /// <summary>
        /// Async void because it is an event handler; after the await, BuildCards continues on the
        /// UI thread, where the download was started.
        /// </summary>
        private async void NewsCarousel_Loaded(object sender, RoutedEventArgs e)
        {
            if (_loaded)
                return;

            // Set before the await so a Loaded event raised during the download does not start a
            // second fetch.
            _loaded = true;

            await InitializeNews();
            BuildCards();
        }

        /// <summary>
        /// Any download, JSON parse or field-access failure, including a feed with no articles
        /// field, lands in the catch. Because LoadDefaultNews clears the list, items added before
        /// the failure are discarded too.
        /// </summary>
        private async Task InitializeNews()
        {
            try
            {
                string jsonData;
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    jsonData = await client.DownloadStringTaskAsync(Settings.Default.newsArticleUrl);
                }
                // Deserialized as dynamic, so each article field is looked up by name at run time;
                // an article missing a field gives a null property rather than an error.
                dynamic newsData = JsonConvert.DeserializeObject(jsonData);

                // Cleared before the loop so a repeated call does not append to a previous feed.
                _newsItems.Clear();

                foreach (dynamic article in newsData.articles)
                {
                    _newsItems.Add(new NewsItem()
                    {
                        Title = article.title,
                        Description = article.description,
                        Url = article.url,
                        Image = article.image,
                        Kicker = article.kicker,
                        Date = article.date
                    });
                }
            }
            catch (Exception ex)
            {
                LoadDefaultNews();

                MessageBox.Show(
                    $"Could not load news from server. Using default news.\nError: {ex.Message}",
                    "News Loading Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }

        /// <summary>
        /// Leaves the list empty, which makes BuildCards show the three filler cards on their own.
        /// </summary>
        private void LoadDefaultNews()
        {
            _newsItems.Clear();
        }

        /// <summary>
        /// Community links used to fill the board up to three cards.
        /// </summary>
        private IEnumerable<NewsItem> FillerCards()
        {
            // A lazy iterator: BuildCards stops reading once it has three items, so later entries
            // are never created.
            var s = Settings.Default;
            yield return new NewsItem { Kicker = "Comunidade", Title = "Wiki",
                Description = "Guias e informações do servidor.", Url = s.ForumUrl };
            yield return new NewsItem { Kicker = "Loja", Title = "Loja",
                Description = "Apoie o servidor e garanta seus itens.", Url = s.StoreUrl };
            yield return new NewsItem { Kicker = "Downloads", Title = "Downloads",
                Description = "Cliente completo e arquivos do jogo.", Url = s.DownloadsUrl };
        }

        /// <summary>
        /// Takes at most three feed items in feed order, then fills the remaining slots from
        /// FillerCards. For example, one feed item gives that item followed by the Wiki and Loja
        /// cards; an empty feed gives all three fillers.
        /// </summary>
        private void BuildCards()
        {
            CardsGrid.Children.Clear();

            var items = new List<NewsItem>();
            foreach (var n in _newsItems)
            {
                if (items.Count == 3) break;
                items.Add(n);
            }
            foreach (var f in FillerCards())
            {
                if (items.Count == 3) break;
                items.Add(f);
            }

            // The position i is passed on because BuildCard styles the first card differently and
            // picks the chip colour from it.
            for (int i = 0; i < items.Count; i++)
                CardsGrid.Children.Add(BuildCard(items[i], i));
        }

        /// <summary>
        /// One news card: kicker chip + date on top, display title (two
        /// lines max), short description; the first card is drawn light,
        /// the others dark.
        /// </summary>
        private FrameworkElement BuildCard(NewsItem item, int index)
        {
            // Index 0 gets the light palette; every other index gets the dark one.
            bool primary = index == 0;
            // FindResource throws if the named font resource cannot be found from this control.
            var plex = (FontFamily)FindResource("AscLabel");
            var display = (FontFamily)FindResource("AscDisplay");
            var body = (FontFamily)FindResource("AscBody");

            var inner = new StackPanel();

            // kicker chip + date
            var chipRow = new StackPanel { Orientation = Orientation.Horizontal };
            var chipText = new TextBlock
            {
                FontFamily = plex, FontWeight = FontWeights.Bold, FontSize = 8.5,
                Foreground = Tinta
            };
            AscText.SetTracking(chipText, 0.2);
            // A blank kicker falls back to "Novidade".
            AscText.SetText(chipText,
                (string.IsNullOrWhiteSpace(item.Kicker) ? "Novidade" : item.Kicker).ToUpper(PtBr));
            // The chip colour cycles through TagFills by position: card 0 uses the first fill,
            // card 1 the second, card 2 the third, and a fourth card would start over.
            var chip = new AscFrame
            {
                Para = 5, Fill = TagFills[index % TagFills.Length],
                Padding = new Thickness(7, 4, 10, 3), Child = chipText,
                VerticalAlignment = VerticalAlignment.Center
            };
            chipRow.Children.Add(chip);
            // The date is added only when present, so a dateless card shows the chip alone.
            if (!string.IsNullOrWhiteSpace(item.Date))
            {
                var date = new TextBlock
                {
                    FontFamily = plex, FontWeight = FontWeights.Bold, FontSize = 8.5,
                    Foreground = primary ? Teal : OuroTexto,
                    Margin = new Thickness(10, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                AscText.SetTracking(date, 0.18);
                AscText.SetText(date, item.Date.ToUpper(PtBr));
                chipRow.Children.Add(date);
            }
            inner.Children.Add(chipRow);

            // headline — two display lines max
            inner.Children.Add(new TextBlock
            {
                Text = (item.Title ?? "").ToUpper(PtBr),
                FontFamily = display, FontSize = 23,
                Foreground = primary ? Tinta : Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = 22,
                Margin = new Thickness(0, 10, 0, 0),
                MaxHeight = 46,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // description — two lines
            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                inner.Children.Add(new TextBlock
                {
                    Text = item.Description,
                    FontFamily = body, FontSize = 11.5,
                    Foreground = primary ? TintaP : W72,
                    TextWrapping = TextWrapping.Wrap,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    LineHeight = 16.5,
                    Margin = new Thickness(0, 7, 0, 0),
                    MaxHeight = 33,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }

            // The fixed height of 150 keeps the cards even; the MaxHeight values of the title (46,
            // two 22-pixel lines) and description (33, two 16.5-pixel lines) stop a long text from
            // pushing past it, with an ellipsis where it is cut.
            var card = new AscFrame
            {
                Cut = 12,
                Fill = primary ? Clara : CardDark,
                Stroke = primary ? OutlineLight : OutlineDark,
                BracketBrush = primary ? Teal : Turquesa,
                Padding = new Thickness(15, 13, 15, 13),
                Height = 150,
                Margin = new Thickness(0, 0, 12, 0),
                Child = inner,
                Cursor = Cursors.Hand,
                ToolTip = string.IsNullOrEmpty(item.Url) ? null : item.Url,
                RenderTransform = new TranslateTransform()
            };
            card.MouseEnter += (s, e) => Lift(card, -3);
            card.MouseLeave += (s, e) => Lift(card, 0);
            // Marking the press handled keeps ancestors from also reacting to it; item is captured
            // per card, so each card opens its own URL.
            card.MouseLeftButtonDown += (s, e) => { e.Handled = true; OpenNewsUrl(item.Url); };
            return card;
        }

        /// <summary>
        /// Animates the element's vertical offset to y over 250 ms with an ease-out curve; -3 moves
        /// it up three pixels and 0 returns it. Starting a new animation replaces the one in
        /// progress, so fast hovering never stacks offsets.
        /// </summary>
        private static void Lift(UIElement el, double y)
        {
            var anim = new DoubleAnimation(y, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            ((TranslateTransform)el.RenderTransform)
                .BeginAnimation(TranslateTransform.YProperty, anim);
        }

        private void OpenNewsUrl(string url)
        {
            // Empty, relative or non-web URLs, such as filler cards with an unset link, are
            // ignored without any message.
            if (!string.IsNullOrEmpty(url)
                && Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                try
                {
                    // UseShellExecute hands the URL to the shell, which opens it in the default
                    // browser instead of trying to run it as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Could not open URL: {ex.Message}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }
            }
        }
    }
}

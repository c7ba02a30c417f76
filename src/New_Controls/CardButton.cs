/*
 * A button card that shows a server name above a status line. Until the first Loaded event it
 * shows a grey placeholder. That event calls RefreshServerStatus, which asks JSONLib for the live
 * status. Only when the server is online and not GM-only does it make a second request for the
 * player count. Every outcome goes through ShowStatus, which sets the text and colour. IsSelected
 * only changes the border.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drasavex.Classes;

namespace Drasavex.New_Controls
{
    /// <summary>
    /// A server card: the server's name and its live status. The status is read once when the
    /// card is loaded and again whenever RefreshServerStatus is called.
    /// </summary>
    public class CardButton : Button
    {
        private readonly TextBlock _name = new TextBlock { Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.Bold };
        private readonly TextBlock _status = new TextBlock { FontSize = 11 };
        /// <summary>
        /// Loaded can fire again when the card is re-added to the visual tree; this flag limits the
        /// automatic read to the first time.
        /// </summary>
        private bool _loaded;
        private bool _isSelected;

        public CardButton()
        {
            var panel = new StackPanel { Margin = new Thickness(12, 8, 12, 8) };
            panel.Children.Add(_name);
            panel.Children.Add(_status);
            Content = panel;
            HorizontalContentAlignment = HorizontalAlignment.Left;
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x06, 0x15, 0x1E));
            // Goes through the setter so the card starts with the unselected DimGray 1-pixel
            // border.
            IsSelected = false;
            // Automatic has no case of its own in ShowStatus, so this shows the default "Checking
            // status..." text.
            ShowStatus(OnlineStatus.Automatic, 0);

            Loaded += async (s, e) =>
            {
                if (_loaded) return;
                _loaded = true;
                await RefreshServerStatus();
            };
        }

        public string ServerName
        {
            get => _name.Text;
            set => _name.Text = value;
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                BorderBrush = value ? Brushes.Turquoise : Brushes.DimGray;
                BorderThickness = new Thickness(value ? 2 : 1);
            }
        }

        public async Task RefreshServerStatus()
        {
            string json = await JSONLib.GetServerLiveStatus();
            // Stays null for an empty or whitespace answer as well as for one that fails to parse.
            JSONLib.ServerStatus status = null;
            try
            {
                status = string.IsNullOrWhiteSpace(json) ? null : JSONLib.ServerStatus.FromJson(json);
            }
            catch
            {
                // An unreadable answer counts as offline.
            }

            // A missing status and a reported offline status show the same way.
            if (status == null || !status.Online)
            {
                ShowStatus(OnlineStatus.Offline, 0);
            }
            else if (status.IsGmOnly)
            {
                ShowStatus(OnlineStatus.GMOnly, 0);
            }
            else
            {
                int players = 0;
                try
                {
                    // The player count is fetched only in this branch, so offline or GM-only
                    // servers cost a single request.
                    string online = await JSONLib.GetServerPlayersOnline();
                    // A null parse result or a null count both fall back to 0.
                    players = JSONLib.ServerOnlineStatus.FromJson(online)?.PlayersOnline ?? 0;
                }
                catch
                {
                    // The count is left at 0 when it cannot be read.
                }
                ShowStatus(OnlineStatus.Online, players);
            }
        }

        private void ShowStatus(OnlineStatus status, int players)
        {
            switch (status)
            {
                case OnlineStatus.Online:
                    // For example, 42 players shows "Online · 42 players" in lime green.
                    _status.Text = "Online · " + players + " players";
                    _status.Foreground = Brushes.LimeGreen;
                    break;
                case OnlineStatus.GMOnly:
                    _status.Text = "GM only";
                    _status.Foreground = Brushes.Gold;
                    break;
                case OnlineStatus.Offline:
                    _status.Text = "Offline";
                    _status.Foreground = Brushes.IndianRed;
                    break;
                // Covers Automatic and any other value not listed above.
                default:
                    _status.Text = "Checking status...";
                    _status.Foreground = Brushes.Gray;
                    break;
            }
        }
    }
}

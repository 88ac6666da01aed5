using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuateBex.App.Panel;

/// <summary>
/// The small floating panel that appears near the system tray when the user clicks the
/// tray icon. It has a status line, a place to type, and a scrolling history of the
/// conversation (user messages and assistant replies).
/// </summary>
public partial class PanelWindow : Window {
    private static readonly Brush UserMessageBackground = new SolidColorBrush(Color.FromRgb(0x3A, 0x32, 0x20));
    private static readonly Brush AssistantMessageBackground = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x30));
    private static readonly Brush MessageTextForeground = new SolidColorBrush(Color.FromRgb(0xEC, 0xEA, 0xE6));

    /// <summary>Raised when the user submits typed text from the composer box.</summary>
    public event Action<string>? ComposerSubmitted;

    /// <summary>Raised when the user clicks the "Sign in with Google" button.</summary>
    public event Action? SignInRequested;

    public PanelWindow() {
        InitializeComponent();
    }

    /// <summary>
    /// Position and show the window near the system tray (bottom-right of the work area)
    /// and give it focus.
    /// </summary>
    public void ShowNearTray() {
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.Invoke(ShowNearTray);
            return;
        }

        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - Width - 12;
        Top = workArea.Bottom - Height - 12;
        Show();
        Activate();
    }

    /// <summary>Show the panel if it's hidden, hide it if it's visible (tray icon click).</summary>
    public void ToggleVisibility() {
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.Invoke(ToggleVisibility);
            return;
        }

        if (IsVisible) {
            Hide();
        }
        else {
            ShowNearTray();
        }
    }

    /// <summary>Show the panel and put the text cursor in the composer box.</summary>
    public void ShowAndFocusComposer() {
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.Invoke(ShowAndFocusComposer);
            return;
        }

        ShowNearTray();
        ComposerTextBox.Focus();
    }

    /// <summary>Append a user message to the conversation history.</summary>
    public void AppendUserMessage(string messageText) {
        AppendConversationEntry(messageText, isUserMessage: true);
    }

    /// <summary>Append an assistant message to the conversation history.</summary>
    public void AppendAssistantMessage(string messageText) {
        AppendConversationEntry(messageText, isUserMessage: false);
    }

    public void SetStatus(string statusText) {
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.Invoke(() => SetStatus(statusText));
            return;
        }
        StatusText.Text = statusText;
    }

    /// <summary>
    /// Show the signed-in user's email address along the top edge of the panel, or show
    /// just the "Sign in with Google" button again when there's no signed-in user.
    /// </summary>
    public void SetSignedInEmail(string? signedInEmail) {
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.Invoke(() => SetSignedInEmail(signedInEmail));
            return;
        }

        if (string.IsNullOrEmpty(signedInEmail)) {
            SignedInEmailText.Visibility = Visibility.Collapsed;
            SignInButton.Visibility = Visibility.Visible;
        }
        else {
            SignedInEmailText.Text = signedInEmail;
            SignedInEmailText.Visibility = Visibility.Visible;
            SignInButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Append a styled message entry to the conversation history.</summary>
    private void AppendConversationEntry(string messageText, bool isUserMessage) {
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.Invoke(() => AppendConversationEntry(messageText, isUserMessage));
            return;
        }

        var messageTextBlock = new TextBlock {
            Text = messageText,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = MessageTextForeground
        };

        // Chat-style bubbles: user messages sit on the right, assistant messages on the left,
        // each with its own background so the two are easy to tell apart while scrolling.
        var messageBorder = new Border {
            Background = isUserMessage ? UserMessageBackground : AssistantMessageBackground,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(isUserMessage ? 48 : 0, 3, isUserMessage ? 0 : 48, 3),
            HorizontalAlignment = isUserMessage ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = messageTextBlock
        };

        ConversationStackPanel.Children.Add(messageBorder);
        ConversationScrollViewer.ScrollToEnd();
    }

    // ── Event handlers ──────────────────────────────────────────────

    private void OnComposerKeyDown(object sender, KeyEventArgs keyEventArgs) {
        if (keyEventArgs.Key == Key.Enter) {
            keyEventArgs.Handled = true;
            SubmitComposerText();
        }
    }

    private void OnSendButtonClicked(object sender, RoutedEventArgs routedEventArgs) {
        SubmitComposerText();
    }

    private void SubmitComposerText() {
        var typedText = ComposerTextBox.Text.Trim();
        if (typedText.Length == 0) return;

        ComposerTextBox.Clear();
        ComposerSubmitted?.Invoke(typedText);
    }

    private void OnSignInButtonClicked(object sender, RoutedEventArgs routedEventArgs) {
        SignInRequested?.Invoke();
    }

    private void OnWindowDeactivated(object sender, EventArgs eventArgs) {
        Hide();
    }

    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs cancelEventArgs) {
        cancelEventArgs.Cancel = true;
        Hide();
    }
}

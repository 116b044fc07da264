/*
 * Runs a licence activation dialog. The constructor stores a license manager, an optional online
 * activation callback and two purchase links, and uses built-in links when either link is blank.
 * On load the window shows the machine fingerprint, wires its buttons and, if the system's
 * client-area animation setting is on, plays a fade, scale and slide entrance. Pressing Activate
 * or Enter checks the code and username, runs the callback or the local manager with the inputs
 * locked, and reports the result in an animated status line. On success it sets
 * ActivationSucceeded, waits briefly and closes with a true dialog result; the close button closes
 * with false.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SnipLingo.Licensing;

namespace SnipLingo.Windows;

/// <summary>
/// 激活码窗口（绑定机器码+用户名+激活码）。
/// </summary>
internal partial class ActivationWindow : Window
{
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Optional async callback that takes the username and then the activation code. When it is
    /// null, OnActivateClick uses the local LicenseManager, which receives only the code.
    /// </summary>
    private readonly Func<string, string, System.Threading.Tasks.Task<ActivationResult>>? _onlineActivate;
    private readonly string _monthlyPurchaseUrl;
    private readonly string _lifetimePurchaseUrl;

    /// <summary>
    /// 初始化 ActivationWindow 类的新实例。
    /// </summary>
    /// <param name="licenseManager">许可证管理器。</param>
    /// <param name="onlineActivate">在线激活回调。</param>
    /// <param name="monthlyPurchaseUrl">月度购买链接。</param>
    /// <param name="lifetimePurchaseUrl">终身购买链接。</param>
    public ActivationWindow(LicenseManager licenseManager, Func<string, string, System.Threading.Tasks.Task<ActivationResult>>? onlineActivate = null, string? monthlyPurchaseUrl = null, string? lifetimePurchaseUrl = null)
    {
        _licenseManager = licenseManager;
        _onlineActivate = onlineActivate;
        // A null, empty or whitespace-only argument is replaced by the built-in link for that
        // plan.
        _monthlyPurchaseUrl = string.IsNullOrWhiteSpace(monthlyPurchaseUrl)
            ? "https://shop.example/item/monthly"
            : monthlyPurchaseUrl;
        _lifetimePurchaseUrl = string.IsNullOrWhiteSpace(lifetimePurchaseUrl)
            ? "https://shop.example/item/lifetime"
            : lifetimePurchaseUrl;
        InitializeComponent();
        // 先设为不可见，Loaded 事件里再做自己控制的入场动画（淡入 + 缩放 + 轻微上滑）。
        if (SystemParameters.ClientAreaAnimation)
        {
            RootBorder.Opacity = 0;
        }

        // Runs after InitializeComponent so the placeholder elements exist. It sets their starting
        // visibility from the current text and focus of each box.
        UpdateActivationPlaceholder();
        UpdateUsernamePlaceholder();
        // The fingerprint lookup, click wiring and entrance animation wait for Loaded, so the
        // visual tree is ready and the zero opacity set above can be animated back to full.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// 获取一个值，该值指示是否激活成功。
    /// </summary>
    public bool ActivationSucceeded { get; private set; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The copy button puts this same text on the clipboard.
        MachineCodeText.Text = MachineFingerprint.GetFingerprint();
        ActivateButton.Click += OnActivateClick;
        CopyMachineCodeButton.Click += OnCopyMachineCodeClick;
        PurchaseButton.Click += OnPurchaseClick;
        ActivationCodeBox.Focus();

        // With animations off, the constructor never hid the border. This branch makes it fully
        // visible and skips building the transforms.
        if (!SystemParameters.ClientAreaAnimation)
        {
            RootBorder.Opacity = 1;
            return;
        }

        // 缩放中心设在窗口中心，动画更自然。
        RootBorder.RenderTransformOrigin = new Point(0.5, 0.5);
        var group = new TransformGroup();
        group.Children.Add(new ScaleTransform(0.94, 0.94));
        group.Children.Add(new TranslateTransform(0, 8));
        RootBorder.RenderTransform = group;
        // Typed references are taken back out of the group so the scale and the offset can be
        // animated separately.
        var scale = (ScaleTransform)group.Children[0];
        var translate = (TranslateTransform)group.Children[1];

        RootBorder.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });

        // One animation instance drives both ScaleX and ScaleY, so the scale stays uniform as it
        // grows from 0.94 to 1 over 190 ms.
        var entrance = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(190))
        {
            // 带一点弹性的收敛：放大到 1 时略微回弹，显得轻快不急躁。
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.18 }
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, entrance);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, entrance);

        // Slides up from 8 units below over the same 190 ms as the scale, while the opacity fade
        // ends earlier, at 160 ms.
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(190))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    private void OnDragLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held down, so the call is guarded by this
        // check.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Enter runs the same handler as the button, but only while the button is enabled, so
        // Enter is ignored during an activation in progress. Marking the key handled stops the
        // focused box from also getting it.
        if (eventArgs.Key == Key.Enter && ActivateButton.IsEnabled)
        {
            OnActivateClick(ActivateButton, new RoutedEventArgs());
            eventArgs.Handled = true;
        }
    }

    private void ActivationCodeBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs eventArgs)
    {
        UpdateActivationPlaceholder();
    }

    private void ActivationCodeBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs eventArgs)
    {
        UpdateActivationPlaceholder();
    }

    private void ActivationCodeBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs eventArgs)
    {
        UpdateActivationPlaceholder();
    }

    private void UsernameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs eventArgs)
    {
        UpdateUsernamePlaceholder();
    }

    /// <summary>
    /// The placeholder shows only when the box is empty and unfocused; any text or keyboard focus
    /// hides it. The null check covers calls made before the named elements are assigned, such as a
    /// TextChanged event raised during InitializeComponent.
    /// </summary>
    private void UpdateActivationPlaceholder()
    {
        if (ActivationPlaceholder is null)
        {
            return;
        }

        ActivationPlaceholder.Visibility = string.IsNullOrEmpty(ActivationCodeBox.Text) && !ActivationCodeBox.IsKeyboardFocused
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Applies the same empty-and-unfocused rule to the username box.
    /// </summary>
    private void UpdateUsernamePlaceholder()
    {
        if (UsernamePlaceholder is null)
        {
            return;
        }

        UsernamePlaceholder.Visibility = string.IsNullOrEmpty(UsernameBox.Text) && !UsernameBox.IsKeyboardFocused
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UsernameBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs eventArgs)
    {
        UpdateUsernamePlaceholder();
    }

    private void UsernameBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs eventArgs)
    {
        UpdateUsernamePlaceholder();
    }

    /// <summary>
    /// When animating, the window's opacity fades from its current value to 0 over 140 ms and the
    /// window closes only in Completed. When animations are off or the window is hidden, it closes
    /// at once. Both paths set DialogResult to false.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // 关闭时轻微淡出，再真正关闭。
        if (SystemParameters.ClientAreaAnimation && IsVisible)
        {
            var animation = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            animation.Completed += (_, _) =>
            {
                DialogResult = false;
                Close();
            };
            BeginAnimation(UIElement.OpacityProperty, animation);
        }
        else
        {
            DialogResult = false;
            Close();
        }
    }

    private async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        // Both inputs are trimmed before checking, so whitespace-only entries are rejected and the
        // trimmed values are what activation receives.
        var activationCode = ActivationCodeBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            ShowStatus("请输入激活码。", isError: true);
            return;
        }

        var username = UsernameBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(username))
        {
            ShowStatus("请输入用户名（换机时使用同一用户名即可转移激活）。", isError: true);
            return;
        }

        // Disabling the button also blocks Enter, through the IsEnabled check in
        // Window_PreviewKeyDown, until the call finishes.
        ActivateButton.IsEnabled = false;
        ActivationCodeBox.IsEnabled = false;
        UsernameBox.IsEnabled = false;

        ActivationResult result;
        try
        {
            // With no callback, activation is local and the username is not passed on, although it
            // is still required above.
            if (_onlineActivate is null)
            {
                result = _licenseManager.Activate(activationCode);
            }
            else
            {
                // ConfigureAwait(true) resumes on the UI thread, which the finally block and
                // status updates need in order to touch controls.
                result = await _onlineActivate(username, activationCode).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any exception except OutOfMemoryException becomes a failed result with a generic
            // network message, so it shows in the status line instead of leaving the async void
            // handler.
            result = new ActivationResult(false, "激活请求失败，请检查后台地址和网络连接。");
        }
        finally
        {
            // The inputs are re-enabled whether the call succeeded, failed or threw.
            ActivationCodeBox.IsEnabled = true;
            UsernameBox.IsEnabled = true;
            ActivateButton.IsEnabled = true;
        }

        if (result.Success)
        {
            // Set at once, before the delayed close below, so it is already true when the window
            // closes.
            ActivationSucceeded = true;
            AnimateActivateSuccess();
            ShowStatus(result.Message, isError: false);
            // 稍作停顿让"已激活"反馈被看见，再关闭窗口。
            _ = System.Threading.Tasks.Task.Delay(1200).ContinueWith(_ => Dispatcher.Invoke(() =>
            {
                // Runs about 1200 ms after success. The continuation may run off the UI thread, so
                // Dispatcher.Invoke moves setting the dialog result and closing back onto it.
                DialogResult = true;
                Close();
            }));
        }
        else
        {
            ShowStatus(result.Message, isError: true);
        }
    }

    private void OnPurchaseClick(object sender, RoutedEventArgs e)
    {
        // The main purchase button opens the monthly link; OnLifetimePurchaseClick opens the
        // lifetime link.
        OpenInBrowser(_monthlyPurchaseUrl);
    }

    private void OnLifetimePurchaseClick(object sender, RoutedEventArgs e)
    {
        OpenInBrowser(_lifetimePurchaseUrl);
    }

    /// <summary>
    /// Shell execute passes the URL to the system's default handler. A blank URL, or any failure to
    /// launch except OutOfMemoryException, does nothing.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    private void OnCopyMachineCodeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passing true keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(MachineCodeText.Text, true);
            CopyMachineCodeButton.Content = "已复制";
            // 按钮按下回弹动效，强化"成功"反馈。
            if (SystemParameters.ClientAreaAnimation)
            {
                var scale = new ScaleTransform(1, 1);
                CopyMachineCodeButton.RenderTransform = scale;
                CopyMachineCodeButton.RenderTransformOrigin = new Point(0.5, 0.5);
                var bounce = new DoubleAnimationUsingKeyFrames();
                bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70)),
                    new CubicEase { EasingMode = EasingMode.EaseOut }));
                bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)),
                    new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.2 }));
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);
            }
            // Each click creates a new timer, which stops itself after 2 seconds and restores the
            // button's original label.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                CopyMachineCodeButton.Content = "复制设备码";
            };
            timer.Start();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows a message in the status line, colored by whether it is an error.
    /// </summary>
    private void ShowStatus(string message, bool isError)
    {
        StatusText.Text = message;
        // The brush is looked up by resource key: ErrorBrush for failures and AccentBrush
        // otherwise.
        StatusText.Foreground = (Brush)FindResource(isError ? "ErrorBrush" : "AccentBrush");
        StatusText.Visibility = Visibility.Visible;
        // Clearing the running animations first makes a new message restart its fade-in from 0 and
        // its 4-unit slide, instead of carrying on from an earlier one.
        StatusText.BeginAnimation(UIElement.OpacityProperty, null);
        StatusText.RenderTransform = new TranslateTransform(0, 4);
        StatusText.RenderTransform.BeginAnimation(TranslateTransform.YProperty, null);

        if (SystemParameters.ClientAreaAnimation)
        {
            StatusText.Opacity = 0;
            StatusText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
            StatusText.RenderTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(4, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }
        else
        {
            StatusText.Opacity = 1;
        }
    }

    private void AnimateActivateSuccess()
    {
        // The label changes even with animations off. The green background and the bounce are
        // added only when animations are on.
        ActivateButton.Content = "✓ 已激活";
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        // 绿色强化
        ActivateButton.Background = ((SolidColorBrush)FindResource("SuccessBrush")).Clone();

        // 按钮轻缩放一下，强化"成功"反馈。
        var scale = new ScaleTransform(1, 1);
        ActivateButton.RenderTransform = scale;
        ActivateButton.RenderTransformOrigin = new Point(0.5, 0.5);
        // Keyframe bounce that grows to 1.06 at 70 ms and settles back to 1.0 by 180 ms. Its
        // overshoot amplitude is 0.3, above the copy button's 0.2.
        var bounce = new DoubleAnimationUsingKeyFrames();
        bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70)), new CubicEase { EasingMode = EasingMode.EaseOut }));
        bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);
    }
}

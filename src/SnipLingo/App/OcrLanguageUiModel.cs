using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using SnipLingo.Services;

namespace SnipLingo.App;

/// <summary>
/// Bindable row for one OCR language; every setter raises PropertyChanged only when the value
/// actually changes, so repeated status pushes cause no redundant UI updates.
/// </summary>
public sealed class OcrLanguageUiModel : INotifyPropertyChanged
{
    private string _statusText;
    private string? _errorMessage;
    private double _progress;
    private bool _isEnabled = true;
    private bool _isCheckEnabled = true;
    private Visibility _progressBarVisibility = Visibility.Collapsed;
    private Visibility _downloadButtonVisibility = Visibility.Collapsed;
    private Visibility _errorTextVisibility = Visibility.Collapsed;

    internal OcrLanguageUiModel(OcrLanguageModelStatus status, bool isEnabled = true)
    {
        LanguageTag = status.LanguageTag;
        DisplayName = status.DisplayName;
        IsBuiltIn = status.IsBuiltIn;
        _isEnabled = isEnabled;
        _statusText = string.Empty;
        // Must run after IsBuiltIn and _isEnabled are set, because visibility and status text are
        // derived from them.
        ApplyStatus(status);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string LanguageTag { get; }
    public string DisplayName { get; }
    public bool IsBuiltIn { get; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (value == _isEnabled)
            {
                return;
            }

            _isEnabled = value;
            OnPropertyChanged(nameof(IsEnabled));
            // Status text depends on the enabled flag for installed and not-installed rows, so it
            // is rebuilt whenever the flag flips.
            RefreshStatusText();
        }
    }

    /// <summary>
    /// Built-in languages hide the checkbox since they cannot be disabled or downloaded, except
    /// "bo", which keeps it visible.
    /// </summary>
    public Visibility EnableCheckVisibility =>
        IsBuiltIn && !LanguageTag.Equals(OcrModelCatalog.TibetanLanguageTag, StringComparison.OrdinalIgnoreCase)
            ? Visibility.Collapsed
            : Visibility.Visible;

    public bool IsCheckEnabled
    {
        get => _isCheckEnabled;
        private set
        {
            if (value == _isCheckEnabled)
            {
                return;
            }

            _isCheckEnabled = value;
            OnPropertyChanged(nameof(IsCheckEnabled));
        }
    }

    internal void SetCheckEnabled(bool value) => IsCheckEnabled = value;

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (value == _statusText)
            {
                return;
            }

            _statusText = value;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (value == _errorMessage)
            {
                return;
            }

            _errorMessage = value;
            OnPropertyChanged(nameof(ErrorMessage));
        }
    }

    public double Progress
    {
        get => _progress;
        private set
        {
            // The tolerance compares against the unclamped input, so a value like 1.5 stored as 1
            // is still seen as a change when pushed again.
            if (Math.Abs(value - _progress) < 0.0001)
            {
                return;
            }

            // Stored progress always stays in 0..1; for example 1.2 becomes 1 and -0.1 becomes 0.
            _progress = Math.Clamp(value, 0, 1);
            OnPropertyChanged(nameof(Progress));
        }
    }

    public Visibility ProgressBarVisibility
    {
        get => _progressBarVisibility;
        private set
        {
            if (value == _progressBarVisibility)
            {
                return;
            }

            _progressBarVisibility = value;
            OnPropertyChanged(nameof(ProgressBarVisibility));
        }
    }

    public Visibility DownloadButtonVisibility
    {
        get => _downloadButtonVisibility;
        private set
        {
            if (value == _downloadButtonVisibility)
            {
                return;
            }

            _downloadButtonVisibility = value;
            OnPropertyChanged(nameof(DownloadButtonVisibility));
        }
    }

    public Visibility ErrorTextVisibility
    {
        get => _errorTextVisibility;
        private set
        {
            if (value == _errorTextVisibility)
            {
                return;
            }

            _errorTextVisibility = value;
            OnPropertyChanged(nameof(ErrorTextVisibility));
        }
    }

    internal void SetDownloading() =>
        ApplyStatus(new OcrLanguageModelStatus(
            LanguageTag,
            DisplayName,
            IsBuiltIn,
            OcrLanguageModelState.Downloading,
            0,
            null));

    /// <summary>
    /// Progress reports skip ApplyStatus, so State and visibilities stay as SetDownloading left
    /// them; call SetDownloading first.
    /// </summary>
    internal void UpdateProgress(double progress)
    {
        Progress = progress;
        StatusText = "正在下载";
    }

    internal void SetReady() =>
        ApplyStatus(new OcrLanguageModelStatus(
            LanguageTag,
            DisplayName,
            IsBuiltIn,
            OcrLanguageModelState.Ready,
            1,
            null));

    internal void SetFailed(string errorMessage) =>
        ApplyStatus(new OcrLanguageModelStatus(
            LanguageTag,
            DisplayName,
            IsBuiltIn,
            OcrLanguageModelState.Failed,
            0,
            errorMessage));

    internal void SetNotInstalled() =>
        ApplyStatus(new OcrLanguageModelStatus(
            LanguageTag,
            DisplayName,
            IsBuiltIn,
            OcrLanguageModelState.NotInstalled,
            0,
            null));

    /// <summary>
    /// State is assigned first because RefreshStatusText at the end reads it; reordering would show
    /// text for the previous state.
    /// </summary>
    internal void ApplyStatus(OcrLanguageModelStatus status)
    {
        State = status.State;
        Progress = status.Progress;
        ErrorMessage = status.ErrorMessage;

        ProgressBarVisibility = status.State == OcrLanguageModelState.Downloading
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Built-in models never offer a download; others offer one only when missing or after a
        // failure, which makes retry possible.
        DownloadButtonVisibility = !IsBuiltIn && status.State is
            OcrLanguageModelState.NotInstalled or OcrLanguageModelState.Failed
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Error text is shown only for Failed; ErrorMessage is still copied for every state and is
        // null in the Set* helpers except SetFailed.
        ErrorTextVisibility = status.State == OcrLanguageModelState.Failed ? Visibility.Visible : Visibility.Collapsed;

        RefreshStatusText();
    }

    private OcrLanguageModelState State { get; set; }

    /// <summary>
    /// Any state other than Ready, Downloading or Failed falls to the not-installed text, which
    /// also tells the user whether auto-download is on.
    /// </summary>
    private void RefreshStatusText() => StatusText = State switch
    {
        OcrLanguageModelState.Ready => IsBuiltIn ? "已内置" : _isEnabled ? "已就绪" : "已就绪，已停用",
        OcrLanguageModelState.Downloading => "正在下载",
        OcrLanguageModelState.Failed => "下载失败，可重试",
        _ => IsBuiltIn ? "已内置" : _isEnabled ? "未安装，勾选后检测到该语言时自动下载" : "未安装，已停用（不会自动下载）"
    };

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

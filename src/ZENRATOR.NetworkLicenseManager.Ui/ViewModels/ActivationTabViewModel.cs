/*
 * View model for a licence activation tab that accepts either an activation key or the path of an
 * existing seat-pool XML, validates it against the licence server, and then activates and writes
 * the seat-pool XML. Each change to Input runs OnInputChanged, which classifies the text, sets
 * State and, when the input is Ready, starts a 400 ms debounced AutoValidateAsync that calls
 * ValidateAsync. A successful ValidateAsync caches the validation result and the product
 * descriptor, and ActivateAsync needs both before it can build its ActivationRequest. Any input
 * change clears that cache, so activation always uses a key validated since the last edit.
 * Configure can prefill the key, output folder and file name, and Completed reports the final
 * outcome of each activation attempt.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.NetworkLicenseManager.Core.Activation;
using ZENRATOR.NetworkLicenseManager.Core.Licensing;
using ZENRATOR.NetworkLicenseManager.ProductRegistry;
using ZENRATOR.NetworkLicenseManager.Ui.Logging;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>
/// Combined tab VM — handles both the first-activation flow and the
/// re-activation flow.
/// </summary>
internal sealed partial class ActivationTabViewModel : ObservableObject
{
    /// <summary>
    /// Counted in letters and digits after Normalise, so separators such as dashes or spaces do not
    /// count toward the 26.
    /// </summary>
    internal const int MinimumKeyLength = 26;
    /// <summary>
    /// Every edit restarts this wait, so the server is contacted only after 400 ms with no further
    /// typing.
    /// </summary>
    private static readonly TimeSpan AutoValidateDebounce = TimeSpan.FromMilliseconds(400);

    private readonly IActivationService _activationService;
    private readonly IActivationKeyValidator _validator;
    private readonly IProductRegistry _productRegistry;
    private readonly IFilePickerService _filePicker;
    private readonly ISeatPoolReader _seatPoolReader;
    private readonly IActivationHistoryStore _historyStore;
    private readonly NwSessionContext _session;
    private readonly LogSubmissionLifecycleService _logSubmissionLifecycle;
    private readonly IInstallationGuideLauncher _installationGuide;
    private readonly ILogger<ActivationTabViewModel> _logger;

    /// <summary>
    /// Replaced on every input change; cancelling it aborts either the pending debounce delay or a
    /// validation that is already in flight.
    /// </summary>
    private CancellationTokenSource? _autoValidateCts;
    /// <summary>
    /// A fresh source is created for each activation, and the previous one is disposed first.
    /// </summary>
    private CancellationTokenSource? _activationCts;

    /// <summary>
    /// Set together, and only by a fully successful ValidateAsync; cleared together on every input
    /// change and on every failed validation, so ActivateAsync can rely on both being present or
    /// both absent.
    /// </summary>
    private KeyValidationResult? _latestValidation;
    private ProductDescriptor? _latestDescriptor;

    /// <summary>
    /// True when the user pasted an XML path with an embedded
    /// <c>&lt;ActivationKey&gt;</c> — the activation here is a rewrite of an
    /// existing pool, not a fresh bind. Drives <see cref="SuccessHeadline"/>
    /// wording ("Re-activated …" vs. "Activated …"). False for the simple
    /// key-paste flow.
    /// </summary>
    private bool _isReactivationFlow;

    // ----- Observable state - input -----

    [ObservableProperty]
    private string _input = string.Empty;

    /// <summary>
    /// CanClearInput reads State, so ClearInputCommand is refreshed whenever State changes, along
    /// with the derived flags below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsKeyValid))]
    [NotifyPropertyChangedFor(nameof(IsValidating))]
    [NotifyPropertyChangedFor(nameof(IsInputInvalid))]
    [NotifyPropertyChangedFor(nameof(ShowClearAffordance))]
    [NotifyCanExecuteChangedFor(nameof(ClearInputCommand))]
    private InputState _state = InputState.Empty;

    /// <summary>
    /// Written only by ClassifyInput; decides whether ValidateAsync reads an XML file, normalises a
    /// key, or rejects the input.
    /// </summary>
    [ObservableProperty]
    private InputKind _kind = InputKind.Empty;

    [ObservableProperty]
    private string? _validationMessage;

    /// <summary>
    /// Holds the validator's raw detail after a rejection and is cleared on success or when the
    /// input changes; HasValidationDetail is based on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationDetail))]
    private string? _validationDetail;

    /// <summary>
    /// Filled from a successful validation; DetectedSeats is later replaced by the seat count that
    /// the activation outcome reports.
    /// </summary>
    [ObservableProperty]
    private string _detectedProductName = string.Empty;

    /// <summary>
    /// Used as the fallback version for the history entry when the written XML cannot be read back.
    /// </summary>
    [ObservableProperty]
    private int _detectedMajorVersion;

    [ObservableProperty]
    private int _detectedMinorVersion;

    [ObservableProperty]
    private int _detectedSeats;

    /// <summary>
    /// OnOutputDirectoryChanged strips a trailing .xml file name, so this normally holds a folder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveXmlPath))]
    private string _outputDirectory = string.Empty;

    /// <summary>
    /// Replaced by the product key prefix plus "Floating.xml" in Configure and in ValidateAsync
    /// when the registry supplies a prefix.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveXmlPath))]
    private string _suggestedFileName = "QlmFloatingLicenses.xml";

    /// <summary>
    /// OnIsActivatingChanged refreshes ActivateCommand, because CanActivate reads this flag.
    /// </summary>
    [ObservableProperty]
    private bool _isActivating;

    /// <summary>
    /// Terminal activation outcome for the activation flow. <see langword="null"/>
    /// while the user is still on the input step; <see langword="true"/> after a
    /// successful activation + write; <see langword="false"/> after a failed
    /// validation / activation / write. The shell view binds its success vs error
    /// panel against [ShowSuccess]/[ShowFailure] which forward to this.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSuccess))]
    [NotifyPropertyChangedFor(nameof(ShowFailure))]
    private bool? _activationSucceeded;

    /// <summary>Path of the seat-pool XML written by the last successful activation.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SuccessHeadline))]
    private string? _completedXmlPath;

    /// <summary>
    /// Set by FinishWithFailure and by the unvalidated-activation guard, and cleared at the start
    /// of each activation.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>The version reported by the last activation attempt.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SuccessHeadline))]
    private string? _completedDetectedVersion;

    /// <summary>
    /// Cleared at the start of each activation; ActivateAsync then appends one message before
    /// calling the service and one after it returns.
    /// </summary>
    public ObservableCollection<string> ProgressMessages { get; } = new();

    public ActivationTabViewModel(
        IActivationService activationService,
        IActivationKeyValidator validator,
        IProductRegistry productRegistry,
        IFilePickerService filePicker,
        ISeatPoolReader seatPoolReader,
        IActivationHistoryStore historyStore,
        NwSessionContext session,
        LogSubmissionLifecycleService logSubmissionLifecycle,
        IInstallationGuideLauncher installationGuide,
        ILogger<ActivationTabViewModel> logger)
    {
        // Every dependency is required; a null argument throws here rather than later, inside a
        // command.
        ArgumentNullException.ThrowIfNull(activationService);
        ArgumentNullException.ThrowIfNull(validator);
        ArgumentNullException.ThrowIfNull(productRegistry);
        ArgumentNullException.ThrowIfNull(filePicker);
        ArgumentNullException.ThrowIfNull(seatPoolReader);
        ArgumentNullException.ThrowIfNull(historyStore);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logSubmissionLifecycle);
        ArgumentNullException.ThrowIfNull(installationGuide);
        ArgumentNullException.ThrowIfNull(logger);

        _activationService = activationService;
        _validator = validator;
        _productRegistry = productRegistry;
        _filePicker = filePicker;
        _seatPoolReader = seatPoolReader;
        _historyStore = historyStore;
        _session = session;
        _logSubmissionLifecycle = logSubmissionLifecycle;
        _installationGuide = installationGuide;
        _logger = logger;
    }

    /// <summary>
    /// Passes a default token, so this command cannot cancel the launch.
    /// </summary>
    [RelayCommand]
    private Task OpenInstallationGuideAsync() => _installationGuide.OpenAsync(default);

    /// <summary>
    /// Example: OutputDirectory " C:\Pools " with the default file name gives
    /// "C:\Pools\QlmFloatingLicenses.xml"; a blank folder gives just the bare file name, which is a
    /// relative path.
    /// </summary>
    public string EffectiveXmlPath
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(OutputDirectory))
            {
                return Path.Combine(OutputDirectory.Trim(), SuggestedFileName);
            }
            return SuggestedFileName;
        }
    }

    public bool IsKeyValid => State == InputState.Valid;
    public bool IsValidating => State == InputState.Validating;
    public bool IsInputInvalid => State == InputState.Invalid;
    /// <summary>
    /// Hidden for Empty, Ready and Validating, so the clear button does not appear while the input
    /// is still in progress.
    /// </summary>
    public bool ShowClearAffordance =>
        State == InputState.Invalid || State == InputState.Valid || State == InputState.TooShort;
    public bool HasValidationDetail => !string.IsNullOrWhiteSpace(ValidationDetail);

    /// <summary>
    /// Forwards the activation outcome for the view shell's success vs. error
    /// panel binding. Treated as the visual-state derivative of
    /// <see cref="ActivationSucceeded"/>; nullable-bool's HasValue is the
    /// authoritative "did activation get triggered yet" signal.
    /// </summary>
    public bool ShowSuccess => ActivationSucceeded ?? false;
    /// <summary>
    /// True only when ActivationSucceeded is false: null becomes true through ??, which fails the
    /// == false test, and true fails it directly.
    /// </summary>
    public bool ShowFailure => (ActivationSucceeded ?? true) == false && ActivationSucceeded.HasValue;

    /// <summary>
    /// Banner headline rendered on the success card, derived from
    /// <see cref="DetectedProductName"/> + <see cref="DetectedSeats"/> +
    /// <see cref="CompletedDetectedVersion"/>.
    /// </summary>
    public string SuccessHeadline
    {
        // Recomputed when CompletedXmlPath or CompletedDetectedVersion raise a change;
        // _isReactivationFlow itself raises none. Example: not re-activation, product "Product A",
        // 5 seats, version "3.1" gives "Activated Product A (5-seat pool, v3.1)"; with 0 seats and
        // no version it gives "Activated Product A (seat pool)".
        get
        {
            var wording = _isReactivationFlow ? "Re-activated" : "Activated";
            var product = string.IsNullOrWhiteSpace(DetectedProductName) ? "your ZENRATOR product" : DetectedProductName;
            var seats = DetectedSeats > 0 ? $"{DetectedSeats}-seat pool" : "seat pool";
            var version = string.IsNullOrWhiteSpace(CompletedDetectedVersion) ? "" : $", v{CompletedDetectedVersion}";
            return $"{wording} {product} ({seats}{version})";
        }
    }

    /// <summary>
    /// Raised with success and the XML path after a successful activation, or with the error
    /// through FinishWithFailure; the guard for an unvalidated key does not raise it.
    /// </summary>
    public event EventHandler<ActivationCompletedEventArgs>? Completed;

    /// <summary>
    /// Prefills the tab from the launch context; each field is applied only when the context
    /// supplies a non-blank value.
    /// </summary>
    public void Configure(ActivationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Remember the parent session's ID so log scopes from this tab carry it;
        // cleared when the launch context doesn't supply one.
        _session.ParentSessionId = string.IsNullOrWhiteSpace(context.SessionId) ? null : context.SessionId;

        if (!string.IsNullOrWhiteSpace(context.SuggestedKey))
        {
            // Assigning Input runs OnInputChanged, so a suggested key of sufficient length
            // immediately starts the debounced validation.
            Input = context.SuggestedKey;
        }

        if (!string.IsNullOrWhiteSpace(context.TargetXmlPath))
        {
            // A bare file name has no folder part, so OutputDirectory is left empty and
            // CanActivate stays false until a folder is chosen.
            var folder = Path.GetDirectoryName(context.TargetXmlPath);
            OutputDirectory = string.IsNullOrWhiteSpace(folder) ? string.Empty : folder;
        }

        if (!string.IsNullOrWhiteSpace(context.ProductName) &&
            _productRegistry.TryGetByName(context.ProductName, out var descriptor) &&
            !string.IsNullOrWhiteSpace(descriptor.ProductKeyPrefix))
        {
            // Example: prefix "ABC" gives "ABCFloating.xml"; a later successful validation may
            // replace it with the validated product's prefix.
            SuggestedFileName = $"{descriptor.ProductKeyPrefix}Floating.xml";
        }
    }

    [RelayCommand(CanExecute = nameof(CanClearInput))]
    private void ClearInput()
    {
        // Clearing Input runs OnInputChanged, which cancels any pending validation, drops the
        // cached result and sets State to Empty, and that disables this command.
        Input = string.Empty;
        ValidationMessage = null;
        ValidationDetail = null;
    }

    private bool CanClearInput() => State != InputState.Empty;

    [RelayCommand]
    private void BrowseOutputPath()
    {
        // The picker opens at the current folder; a blank result, such as a cancelled dialog,
        // leaves OutputDirectory unchanged.
        var folder = _filePicker.PickSeatPoolSaveFolder(OutputDirectory);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            OutputDirectory = folder;
        }
    }

    /// <summary>
    /// Builds the SessionId / launch_mode / parent_session_id scope dictionary
    /// for activation tab operations and opens it via
    /// <see cref="ILogger.BeginScope{TState}"/>. Inner <c>_logger.LogXxx</c>
    /// calls made while the scope is open inherit these fields.
    /// </summary>
    private IDisposable BeginSessionScope()
    {
        // SessionId and launch_mode are always included; parent_session_id is added only when
        // Configure stored one.
        var props = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["SessionId"] = _session.SessionId,
            ["launch_mode"] = _session.LaunchMode
        };
        if (!string.IsNullOrWhiteSpace(_session.ParentSessionId))
        {
            props["parent_session_id"] = _session.ParentSessionId;
        }
        return _logger.BeginScope(props)!;
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        // Reached when no successful validation is cached; the outcome is marked failed without
        // raising Completed.
        if (_latestDescriptor is null)
        {
            ErrorMessage = "Validate the activation key before activating.";
            ActivationSucceeded = false;
            return;
        }

        // Disposed when the method returns, so every log call made during this activation carries
        // the session fields.
        using var sessionScope = BeginSessionScope();

        ProgressMessages.Clear();
        ErrorMessage = null;
        CompletedXmlPath = null;
        // Null hides both the success and the failure panels while the activation runs.
        ActivationSucceeded = null;
        // Setting IsActivating makes CanActivate false, which blocks a second activation while
        // this one is in progress.
        IsActivating = true;
        ActivateCommand.NotifyCanExecuteChanged();

        _activationCts?.Dispose();
        _activationCts = new CancellationTokenSource();

        ProgressMessages.Add(_isReactivationFlow
            ? "Re-validating existing seat-pool key against the ZENRATOR licence server..."
            : "Resolving product version from the ZENRATOR licence server...");

        // _latestValidation is always non-null here, because it is set together with
        // _latestDescriptor, so Input is used only when the result carries no key; for the path
        // flow Input would otherwise be the file path.
        var request = new ActivationRequest(
            _latestDescriptor,
            (_latestValidation?.ActivationKey ?? Input).Trim(),
            EffectiveXmlPath.Trim(),
            null,
            null,
            _latestValidation);

        ActivationResult outcome;
        try
        {
            // Resumes on the captured context so the property setters below raise change
            // notifications on the UI thread.
            outcome = await _activationService.ActivateAsync(request, _activationCts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Activation cancelled for {ProductName}.", DetectedProductName);
            FinishWithFailure("User cancelled.", null);
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Activation threw unexpectedly for {ProductName}.", DetectedProductName);
            FinishWithFailure("Unexpected error: " + ex.Message, null);
            return;
        }

        ProgressMessages.Add(_isReactivationFlow
            ? "Re-writing seat-pool XML at the same path..."
            : "Writing seat-pool XML...");

        // On success the outcome fields replace the validation-time values the success card shows.
        if (outcome.Success)
        {
            CompletedXmlPath = outcome.XmlPath;
            CompletedDetectedVersion = outcome.DetectedVersion?.Version;
            DetectedSeats = outcome.FloatingSeats;
            ActivationSucceeded = true;

            // Record the activation in the local history, using the version
            // actually written to the XML when it can be read back. Skip the
            // history write when XmlPath is null/empty so no orphan entry is
            // persisted.
            if (string.IsNullOrWhiteSpace(outcome.XmlPath))
            {
                _logger.LogWarning(
                    "Activation reported Success=true for {ProductName} but outcome.XmlPath is null/empty; skipping history-store add to avoid persisting orphan half-state.",
                    _latestDescriptor.ProductName);
            }
            else
            {
                try
                {
                    // Starts from the validated version. Example: validated 4.2 with the file
                    // reading 5.0 records 5.0, while a file reporting major 0 or failing to read
                    // keeps 4.2.
                    var actualMajor = DetectedMajorVersion;
                    var actualMinor = DetectedMinorVersion;
                    try
                    {
                        var written = _seatPoolReader.Read(outcome.XmlPath);
                        if (written.MajorVersion > 0)
                        {
                            actualMajor = written.MajorVersion;
                            actualMinor = written.MinorVersion;
                        }
                    }
                    catch (Exception readEx)
                    {
                        _logger.LogDebug(readEx,
                            "Could not read the written pool's version from {Path}; recording the bound version.",
                            outcome.XmlPath);
                    }
                    // The history write is best effort: a failure here is only logged and does not
                    // change the reported success.
                    _historyStore.Add(new ActivationHistoryEntry(
                        XmlPath: outcome.XmlPath,
                        ProductId: _latestDescriptor.ProductID,
                        ProductName: _latestDescriptor.ProductName,
                        MajorVersion: actualMajor,
                        MinorVersion: actualMinor,
                        LastActivatedAt: DateTimeOffset.Now));
                }
                catch (Exception histEx)
                {
                    _logger.LogWarning(histEx,
                        "Failed to record activation history for {Path}.",
                        outcome.XmlPath);
                }
            }

            // Refresh the install-log registration in the background under the
            // new licence key. Not awaited — the XML has already been written, so
            // the activation outcome does not depend on it.
            _logSubmissionLifecycle.ForceReRegisterAsync(request.ActivationKey, CancellationToken.None);

            Completed?.Invoke(this, new ActivationCompletedEventArgs(true, outcome.XmlPath, null));
        }
        else
        {
            // Keeps any version the server reported, even though activation failed.
            FinishWithFailure(outcome.Error ?? "Activation failed.", outcome.DetectedVersion?.Version);
        }

        // Re-enables activation after the success branch; the failure branch already did this
        // inside FinishWithFailure.
        IsActivating = false;
        ActivateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Needs a validated key, no activation running, and both parts of EffectiveXmlPath present.
    /// </summary>
    private bool CanActivate() =>
        IsKeyValid && !IsActivating && !string.IsNullOrWhiteSpace(OutputDirectory) && !string.IsNullOrWhiteSpace(SuggestedFileName);

    /// <summary>
    /// Sets the outcome before raising Completed so handlers see the final error and state, then
    /// re-enables activation.
    /// </summary>
    private void FinishWithFailure(string error, string? detectedVersion)
    {
        ErrorMessage = error;
        CompletedDetectedVersion = detectedVersion;
        ActivationSucceeded = false;
        Completed?.Invoke(this, new ActivationCompletedEventArgs(false, null, error));
        IsActivating = false;
        ActivateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Validate the current input. Auto-called after the input changes, once the debounce elapses.</summary>
    public async Task<KeyValidationResult> ValidateAsync(CancellationToken ct = default)
    {
        ClassifyInput();

        using var sessionScope = BeginSessionScope();

        string lookup;
        // Path flow: the key comes from the existing XML rather than from what was typed.
        if (Kind == InputKind.Path)
        {
            var path = Input.Trim();
            QlmFloatingLicensesDocument read;
            try
            {
                read = _seatPoolReader.Read(path);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Re-activation source XML at {Path} could not be read.", path);
                State = InputState.Invalid;
                ValidationMessage = "That file is not a recognised ZENRATOR seat-pool XML: " + ex.Message;
                _latestValidation = null;
                _latestDescriptor = null;
                _isReactivationFlow = false;
                ActivateCommand.NotifyCanExecuteChanged();
                // A rejected result with zeroed fields and the message as its error, so callers
                // get a result without contacting the server.
                return new KeyValidationResult(false, 0, null, 0, 0, 0, null, null, ValidationMessage);
            }

            if (string.IsNullOrWhiteSpace(read.ActivationKey))
            {
                State = InputState.Invalid;
                ValidationMessage = "That XML does not carry an embedded activation key. Use a key directly instead.";
                _latestValidation = null;
                _latestDescriptor = null;
                _isReactivationFlow = false;
                ActivateCommand.NotifyCanExecuteChanged();
                return new KeyValidationResult(false, 0, null, 0, 0, 0, null, null, ValidationMessage);
            }

            lookup = read.ActivationKey;
            _isReactivationFlow = true; // Re-activation: rewrite existing pool with fresh bind.

            // Default the output folder to the source dir so the user can
            // overwrite-in-place without navigating a file picker.
            var sourceDir = Path.GetDirectoryName(path);
            // Only the folder is defaulted; the file name still comes from SuggestedFileName,
            // which a successful validation may reset from the key prefix.
            OutputDirectory = string.IsNullOrWhiteSpace(sourceDir) ? string.Empty : sourceDir;
        }
        else if (Kind == InputKind.Key)
        {
            // Key flow: separators are stripped before the key is sent.
            lookup = Normalise(Input);
            _isReactivationFlow = false;
        }
        else
        {
            // Covers Empty and Invalid kinds, meaning fewer than 26 letters and digits and no
            // existing .xml file.
            State = InputState.Invalid;
            ValidationMessage = "Enter a 26-character activation key or browse to an existing seat-pool XML.";
            _isReactivationFlow = false;
            return new KeyValidationResult(false, 0, null, 0, 0, 0, null, null, ValidationMessage);
        }

        // A typed key already has at least 26 characters after Normalise, so this check mostly
        // matters for the key embedded in an XML file, which is used without normalising.
        if (lookup.Length < MinimumKeyLength)
        {
            ValidationMessage = "That key looks too short. Double-check for missing characters.";
            State = InputState.Invalid;
            return new KeyValidationResult(false, 0, null, 0, 0, 0, null, null, ValidationMessage);
        }

        State = InputState.Validating;
        ValidationMessage = _isReactivationFlow
            ? "Validating embedded key from XML against the ZENRATOR licence server..."
            : "Contacting the ZENRATOR licence server...";

        KeyValidationResult result;
        try
        {
            result = await _validator.ValidateAsync(lookup, ct).ConfigureAwait(true);
            // Cancellation may arrive just as the validator returns; throwing here keeps that
            // result from overwriting state set by newer input.
            ct.ThrowIfCancellationRequested(); // A result that lands after the cancel is stale.
        }
        catch (OperationCanceledException)
        {
            // A newer input change cancels the in-flight validation. Roll back
            // the visible state so the input re-renders as Ready, unless the
            // newer input has already set its own, then re-raise so the caller
            // unwinds cleanly.
            if (State == InputState.Validating)
            {
                State = InputState.Ready;
                ValidationMessage = null;
            }
            throw;
        }

        if (!result.IsValid)
        {
            State = InputState.Invalid;
            ValidationMessage = result.ErrorMessage ?? "The licence server did not recognise that key.";
            ValidationDetail = result.RawDetail;
            _latestValidation = null;
            _latestDescriptor = null;
            ActivateCommand.NotifyCanExecuteChanged();
            return result;
        }

        // Resolve the validated ProductID to a registered descriptor; products
        // without one cannot be activated by this build.
        if (!_productRegistry.TryGetByProductId(result.ProductID, out var descriptor))
        {
            _logger.LogWarning(
                "QLM accepted key for ProductID {ProductID} ({ProductName}) but no matching NW descriptor is registered.",
                result.ProductID, result.ProductName);
            State = InputState.Invalid;
            ValidationMessage =
                $"The licence key is valid, but this copy of the Network License Manager does not know how to activate product ID {result.ProductID} ({result.ProductName}). " +
                "Update the Network License Manager to the latest version.";
            _latestValidation = null;
            _latestDescriptor = null;
            ActivateCommand.NotifyCanExecuteChanged();
            return result;
        }

        // These two cached values are what enable ActivateAsync.
        _latestValidation = result;
        _latestDescriptor = descriptor;

        DetectedProductName = descriptor.ProductName;
        DetectedMajorVersion = result.MajorVersion;
        DetectedMinorVersion = result.MinorVersion;
        DetectedSeats = result.FloatingSeats;
        State = InputState.Valid;
        // Surface the eligible major (as major.0) in the "Recognised" message
        // when one is reported; otherwise fall back to the validated
        // major/minor.
        var eligibleMajor = result.EligibleMajor > 0 ? result.EligibleMajor : result.MajorVersion;
        var eligibleMinor = result.EligibleMajor > 0 ? 0 : result.MinorVersion;
        ValidationMessage =
            $"Recognised: {descriptor.ProductName} v{eligibleMajor}.{eligibleMinor} ({result.FloatingSeats} {(result.FloatingSeats == 1 ? "seat" : "seats")}).";
        ValidationDetail = null;

        // Suggested filename comes from the registry's key prefix so the user
        // has a sensible default to overwrite or accept as-is.
        if (!string.IsNullOrWhiteSpace(descriptor.ProductKeyPrefix))
        {
            SuggestedFileName = $"{descriptor.ProductKeyPrefix}Floating.xml";
        }

        ActivateCommand.NotifyCanExecuteChanged();
        return result;
    }

    /// <summary>
    /// Keeps only letters and digits, for example "ab12-cd34 ef" becomes "ab12cd34ef"; null or
    /// empty input gives an empty string.
    /// </summary>
    private static string Normalise(string? input) =>
        string.IsNullOrEmpty(input) ? string.Empty : new string(input.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Checked in order: empty, then an existing .xml file, then the letter and digit count. A
    /// typed .xml path whose file does not exist is counted as key characters.
    /// </summary>
    private void ClassifyInput()
    {
        var trimmed = Input?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(trimmed))
        {
            Kind = InputKind.Empty;
            return;
        }

        // Touches the file system on every input change; a path counts only if the file exists
        // when this runs.
        if (trimmed.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && File.Exists(trimmed))
        {
            Kind = InputKind.Path;
            return;
        }

        var alnum = Normalise(trimmed).Length;
        Kind = alnum >= MinimumKeyLength ? InputKind.Key : InputKind.Invalid;
    }

    /// <summary>
    /// Swallows cancellation so that a superseded debounce or validation ends quietly; rejected
    /// keys are reported through State rather than by an exception.
    /// </summary>
    private async Task AutoValidateAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(AutoValidateDebounce, ct).ConfigureAwait(true);
            // Guards the window between the delay completing and the validation starting.
            if (ct.IsCancellationRequested) return;
            await ValidateAsync(ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Runs after each Input assignment, including those made by Configure and ClearInput.
    /// </summary>
    partial void OnInputChanged(string value)
    {
        // Cancels the previous debounce or validation before the new input is evaluated.
        _autoValidateCts?.Cancel();
        _autoValidateCts = null;

        ClassifyInput();
        // Kind Invalid shows as TooShort, and only Ready starts auto-validation, so Empty and
        // short inputs never contact the server.
        State = Kind switch
        {
            InputKind.Empty => InputState.Empty,
            InputKind.Key => (Normalise(value).Length < MinimumKeyLength) ? InputState.TooShort : InputState.Ready,
            InputKind.Path => InputState.Ready,
            InputKind.Invalid => InputState.TooShort,
            _ => InputState.Empty
        };
        ValidationMessage = null;
        ValidationDetail = null;
        // Dropping the cache disables activation until the new input validates.
        _latestValidation = null;
        _latestDescriptor = null;

        if (State == InputState.Ready)
        {
            _autoValidateCts = new CancellationTokenSource();
            _ = AutoValidateAsync(_autoValidateCts.Token);
        }

        ActivateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Example: pasting "D:\Pools\pool.xml" reassigns "D:\Pools", which re-enters this handler;
    /// that call sees no .xml suffix and refreshes the command. The dropped file name is not copied
    /// into SuggestedFileName.
    /// </summary>
    partial void OnOutputDirectoryChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value) && value.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            var folder = Path.GetDirectoryName(value);
            // The equality check stops a reassignment that would not change the value.
            if (!string.IsNullOrWhiteSpace(folder) && !string.Equals(folder, value, StringComparison.Ordinal))
            {
                OutputDirectory = folder;
                return;
            }
        }

        ActivateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Covers changes made outside ActivateAsync's own explicit refresh calls.
    /// </summary>
    partial void OnIsActivatingChanged(bool value) => ActivateCommand.NotifyCanExecuteChanged();
}

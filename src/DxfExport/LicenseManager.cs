/*
 * Tracks this installation's license through a lifecycle of activation, validation, grace period
 * and deactivation, keeping the record in a SettingsStore and talking to the license service
 * through LicenseApi. RefreshState or ActivateAsync must load _licenseData before ValidateAsync
 * can do anything; otherwise it only reports NotActivated. Each check stamps LastCheckedAt and
 * rejects a clock that runs more than five minutes behind the last stamp. A separate pending flag
 * with its own message and time, set from outside, overrides the stored state in IsLicensed and
 * BuildPayload, which assembles a status string for display from fixed fragments and the current
 * values.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using App.Contours;
using App.Resources;

namespace DxfExport
{
    public class LicenseManager
    {
        /// <summary>
        /// Lazy creates the shared instance on the first GetInstance call and returns that same
        /// object afterwards.
        /// </summary>
        private static readonly Lazy<LicenseManager> _instance = new Lazy<LicenseManager>(() => new LicenseManager());
        public static LicenseManager GetInstance() => _instance.Value;

        private LicenseRecord? _licenseData;
        /// <summary>
        /// Length of the offline grace window that a failed validation opens; it is counted from
        /// the first failure, not renewed by later ones.
        /// </summary>
        private const int GracePeriodDays = 7;
        private Unit _licenseStatus;
        private string? _licenseMessage;
        /// <summary>
        /// Volatile so that threads calling IsChecking, IsLicensed or BuildPayload see the flag as
        /// soon as SetPending or ClearPending writes it.
        /// </summary>
        private volatile bool _messageActive;
        private string? _pendingMessage;
        private DateTime? _messageDetail;
        /// <summary>
        /// Allowed backward clock drift: a check made at 11:56 after a stamp of 12:00 passes, but
        /// one made at 11:54 is rejected as Invalid.
        /// </summary>
        private static readonly TimeSpan SessionTolerance = TimeSpan.FromMinutes(5);

        private readonly LicenseApi _api = new LicenseApi();
        private readonly SettingsStore _store = new SettingsStore();
        private readonly object _messageLock = new object();

        public Unit GetState() => _licenseStatus;

        private void SetState(Unit status)
        {
            _licenseStatus = status;
        }

        public string? GetMessage() => _licenseMessage;

        private void SetMessage(string? message)
        {
            _licenseMessage = message;
        }

        public bool IsChecking() => _messageActive;

        /// <summary>
        /// While a pending message is active this returns true whatever the stored state is.
        /// </summary>
        public bool IsLicensed() => _messageActive || GetState() == Unit.Activated || GetState() == Unit.InGracePeriod;

        public bool HasStoredLicense() => _store.FlagExists();

        public void SetPersistence(bool enabled)
        {
            _store.SetFlag(enabled);
        }

        /// <summary>
        /// Writes the message and time under the lock before raising the flag, so a reader that
        /// sees the flag set also finds the data in place.
        /// </summary>
        public void SetPending(string? message, DateTime? detail)
        {
            lock(_messageLock)
            {
                _pendingMessage = message;
                _messageDetail = detail;
            }
            _messageActive = true;
        }
        /// <summary>
        /// Lowers the flag before clearing the data; a BuildPayload that already took the flag then
        /// finds nulls and falls back to its default fragments.
        /// </summary>
        public void ClearPending()
        {
            _messageActive = false;
            lock(_messageLock)
            {
                _pendingMessage = null;
                _messageDetail = null;
            }
        }
        public LicenseManager()
        {
        }

        /// <summary>
        /// Reloads the record from the store and derives the state without a network call. A record
        /// with an empty key or no check time is deleted. A clock earlier than the last check by
        /// more than SessionTolerance gives Invalid without saving. Otherwise the check time is
        /// stamped and saved, and the state follows GraceEndsAt.
        /// </summary>
        public void RefreshState()
        {
            _licenseData = _store.Load();
            if (_licenseData == null)
            {
                SetState(Unit.NotActivated);
                return;
            }
            if (string.IsNullOrEmpty(_licenseData.LicenseKey) || _licenseData.LastCheckedAt == default)
            {
                _store.Delete();
                _licenseData = null;
                SetState(Unit.NotActivated);
                return;
            }
            if (DateTime.UtcNow < _licenseData.LastCheckedAt - SessionTolerance)
            {
                SetState(Unit.Invalid);
                return;
            }
            _licenseData.LastCheckedAt = DateTime.UtcNow;
            _store.Save(_licenseData);
            if (_licenseData.GraceEndsAt.HasValue)
            {
                SetState(DateTime.UtcNow <= _licenseData.GraceEndsAt.Value ? Unit.InGracePeriod : Unit.Invalid);
                return;
            }
            SetState(Unit.Activated);
        }

        /// <summary>
        /// Builds the status string by concatenating fixed fragments with the current values. Text
        /// values go through JsonSerializer.Serialize so they arrive quoted and escaped, while
        /// numbers are inserted directly.
        /// </summary>
        public string BuildPayload(bool whiteLabel = false, string? message = null, int? maxInstances = default, int? activeInstances = default)
        {
            // The flag and the record are read once into locals so that every part of the string
            // is built from the same snapshot, even if another thread changes them meanwhile.
            var pending = _messageActive;
            var lastData = _licenseData;
            int graceDays = 0;
            if (!pending && GetState() == Unit.InGracePeriod && lastData != null)
            {
                // Whole days remaining, truncated and clamped: 2.9 days left gives 2, and an end
                // already past gives 0.
                if (lastData.GraceEndsAt != null)
                    graceDays = Math.Max(0, (int)(lastData.GraceEndsAt.Value - DateTime.UtcNow).TotalDays);
            }

            var key = StringTable.GetString128();
            // Only the last four characters of the key are shown, after a prefix fragment; a key
            // shorter than four characters leaves the default.
            if (!pending && lastData?.LicenseKey != null && lastData.LicenseKey.Length >= 4)
                key = StringTable.CachedString472() + lastData.LicenseKey.Substring(lastData.LicenseKey.Length - 4);

            // A pending check is reported with the same fragment as Activated; states other than
            // the three named ones share the last fragment.
            string state = pending
                    ? StringTable.CachedString473()
                    : GetState() switch
                    {
                        Unit.Activated => StringTable.CachedString473(),
                        Unit.InGracePeriod => StringTable.CachedString474(),
                        Unit.Invalid => StringTable.CachedString475(),
                        _ => StringTable.CachedString476()
                    };

            string revalidationReason = pending ? StringTable.CachedString479() : GetState() == Unit.Activated || GetState() == Unit.InGracePeriod ? StringTable.CachedString478() : StringTable.CachedString477();

            string? messageText = message ?? GetMessage();

            int currentLimit;
            int maxLimit;
            // Explicit arguments override the stored counts; with neither present the value is 0,
            // and a pending check forces both to 0.
            if (!pending)
            {
                currentLimit = activeInstances ?? lastData?.ActiveCount ?? 0;
                maxLimit = maxInstances ?? lastData?.MaxInstances ?? 0;
            }
            else
            {
                currentLimit = 0;
                maxLimit = 0;
            }

            string pendingMessageJSON = StringTable.CachedString477();
            string pendingDetailJSON = StringTable.CachedString477();
            // Read under the lock so that the message and its time come from the same SetPending
            // call.
            if (pending)
            {
                lock (_messageLock)
                {
                    if (_pendingMessage != null)
                        pendingMessageJSON = JsonSerializer.Serialize(_pendingMessage);
                    if (_messageDetail.HasValue)
                        pendingDetailJSON = JsonSerializer.Serialize(_messageDetail.Value.ToString(StringTable.GetString299()));
                }
            }

            string messageJSON = messageText != null ? JsonSerializer.Serialize(messageText) : StringTable.CachedString477();

            string payloadJSON = StringTable.CachedString480() +
                state +
                StringTable.CachedString481() +
                revalidationReason +
                StringTable.CachedString482() +
                pendingMessageJSON +
                StringTable.CachedString483() +
                pendingDetailJSON +
                StringTable.CachedString484() + graceDays + StringTable.CachedString485() +
                messageJSON +
                StringTable.CachedString486() +
                (whiteLabel ? StringTable.GetString49() : StringTable.GetString48()) +
                StringTable.CachedString487() +
                currentLimit +
                StringTable.CachedString488() +
                maxLimit +
                StringTable.CachedString489() +
                key
                + StringTable.GetString6();

            return payloadJSON;
        }

        /// <summary>
        /// Checks the loaded record with the license service and updates the state, the message and
        /// the grace period from the result.
        /// </summary>
        public async Task ValidateAsync()
        {
            if (_licenseData == null)
            {
                SetState(Unit.NotActivated);
                return;
            }

            if (DateTime.UtcNow < _licenseData.LastCheckedAt - SessionTolerance)
            {
                SetState(Unit.Invalid);
                return;
            }
            // The new check time is only saved on the success and exception paths; an invalid
            // reply leaves the store unchanged.
            _licenseData.LastCheckedAt = DateTime.UtcNow;
            try
            {
                var validationResponse = await _api.ValidateAsync(_licenseData.LicenseKey, _licenseData.InstallationId);

                // A valid reply ends any grace period and refreshes the plan name and activation
                // counts from the returned key data.
                if (validationResponse != null && validationResponse.Valid)
                {
                    _licenseData.LastValidatedAt = DateTime.UtcNow;
                    _licenseData.GraceEndsAt = null;
                    _licenseData.PlanName = validationResponse.LicenseKey?.Status ?? StringTable.DefaultKeyStatus();
                    _licenseData.ActiveCount = validationResponse.LicenseKey?.ActivationUsage ?? 0;
                    _licenseData.MaxInstances = validationResponse.LicenseKey?.ActivationLimit ?? 0;
                    _store.Save(_licenseData);
                    SetState(Unit.Activated);
                    SetMessage(null);
                }
                else
                {
                    // An invalid reply does not start a grace period; the state becomes Invalid at
                    // once, with the service's error or a default message.
                    SetState(Unit.Invalid);
                    SetMessage(validationResponse?.Error ?? StringTable.ValidationFailedMessage());
                }
            }
            catch (HttpRequestException)
            {
                // ??= keeps an existing grace end, so repeated network failures never extend it: a
                // first failure on day 0 sets day 7, and a failure on day 8 gives Invalid.
                _licenseData.GraceEndsAt ??= DateTime.UtcNow.AddDays(GracePeriodDays);
                _store.Save(_licenseData);
                SetState(DateTime.UtcNow <= _licenseData.GraceEndsAt.Value ? Unit.InGracePeriod : Unit.Invalid);
            }
            catch (Exception ex)
            {
                // Same grace handling as a network failure, but this path also records the
                // exception text as the current message.
                _licenseData.GraceEndsAt ??= DateTime.UtcNow.AddDays(GracePeriodDays);
                _store.Save(_licenseData);
                SetState(DateTime.UtcNow <= _licenseData.GraceEndsAt.Value ? Unit.InGracePeriod : Unit.Invalid);
                SetMessage(ex.Message);
            }
        }

        /// <summary>
        /// Asks the service to release this installation, ignoring any error, and then deletes the
        /// local record and resets the state whatever the outcome.
        /// </summary>
        public async Task DeactivateAsync()
        {
            if (_licenseData == null)
                return;
            try
            {
                await _api.DeactivateAsync(_licenseData.LicenseKey, _licenseData.InstallationId);
            }
            catch
            {
            }
            _store.Delete();
            _licenseData = null;
            SetState(Unit.NotActivated);
            SetMessage(null);
        }

        /// <summary>
        /// The instance name joins the machine name and user name with a fixed separator fragment.
        /// Every outcome, including an exception, is returned as an ActivationResult rather than
        /// thrown.
        /// </summary>
        public async Task<ActivationResult> ActivateAsync(string licenseKey)
        {
            string instanceName = Environment.MachineName + StringTable.CachedString492() + Environment.UserName;
            try
            {
                var response = await _api.ActivateAsync(licenseKey, instanceName);
                // On success a fresh record replaces any earlier one, with all three timestamps
                // set to now and no grace period.
                if (response.Activated)
                {
                    _licenseData = new LicenseRecord
                    {
                        LicenseKey = licenseKey,
                        InstallationId = response.Instance.Id,
                        InstanceName = instanceName,
                        ProductId = response.Meta?.ProductId ?? 0,
                        SeatId = response.Meta?.StoreId ?? 0,
                        AcquiredAt = DateTime.UtcNow,
                        LastValidatedAt = DateTime.UtcNow,
                        LastCheckedAt = DateTime.UtcNow,
                        GraceEndsAt = null,
                        PlanName = response.LicenseKey?.Status ?? StringTable.DefaultKeyStatus(),
                        ActiveCount = response.LicenseKey?.ActivationUsage ?? 0,
                        MaxInstances = response.LicenseKey?.ActivationLimit ?? 0
                    };

                    _store.Save(_licenseData);
                    SetState(Unit.Activated);
                    SetMessage(null);
                    var success = new ActivationResult();
                    success.SetSuccess(true);
                    return success;
                }

                string activationFailure = response.Error ?? StringTable.GetString128();
                // A case-insensitive match of the limit marker anywhere in the error text marks
                // the limit case; unlike the other failures, it leaves the manager's message
                // unchanged and reports the service's limit and usage.
                if (activationFailure.IndexOf(StringTable.InstanceLimitMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var limitReached = new ActivationResult();
                    limitReached.SetSuccess(false);
                    limitReached.SetIsLimitReached(true);
                    limitReached.SetMessage(activationFailure);
                    limitReached.SetMaxInstances(response.LicenseKey?.ActivationLimit ?? 0);
                    limitReached.SetActiveInstances(response.LicenseKey?.ActivationUsage ?? 0);
                    return limitReached;
                }

                SetMessage(activationFailure);
                var failure = new ActivationResult();
                failure.SetSuccess(false);
                failure.SetMessage(activationFailure);
                return failure;
            }
            catch (Exception ex)
            {
                SetMessage(ex.Message);
                var failure = new ActivationResult();
                failure.SetSuccess(false);
                failure.SetMessage(ex.Message);
                return failure;
            }
        }

        /// <summary>
        /// Queries the service for the key first and only calls ActivateAsync when that reply
        /// exists and reports success; otherwise the service's error or a default message becomes
        /// the failure.
        /// </summary>
        public async Task<ActivationResult> EvictAndActivateAsync(string licenseKey)
        {
            try
            {
                var response = await _api.GetLicenseAsync(licenseKey);
                if (response == null || !response.Success)
                {
                    string evictFailure = response?.Error ?? StringTable.EvictFailedMessage();
                    SetMessage(evictFailure);
                    var failure = new ActivationResult();
                    failure.SetSuccess(false);
                    failure.SetMessage(evictFailure);
                    return failure;
                }

                return await ActivateAsync(licenseKey);
            }
            catch (Exception ex)
            {
                SetMessage(ex.Message);
                var failure = new ActivationResult();
                failure.SetSuccess(false);
                failure.SetMessage(ex.Message);
                return failure;
            }
        }

        /// <summary>
        /// Plain result holder whose fields default to false, null and 0; only the limit-reached
        /// path in ActivateAsync sets the instance counts.
        /// </summary>
        public class ActivationResult
        {
            private bool _success;
            private bool _isLimitReached;
            private string? _message;
            private int _maxInstances;
            private int _activeInstances;

            public bool GetSuccess() => _success;

            public void SetSuccess(bool value)
            {
                _success = value;
            }

            public bool GetIsLimitReached() => _isLimitReached;

            public void SetIsLimitReached(bool value)
            {
                _isLimitReached = value;
            }

            public string? GetMessage() => _message;

            public void SetMessage(string? value)
            {
                _message = value;
            }

            public int GetMaxInstances() => _maxInstances;

            public void SetMaxInstances(int value)
            {
                _maxInstances = value;
            }

            public int GetActiveInstances() => _activeInstances;

            public void SetActiveInstances(int value)
            {
                _activeInstances = value;
            }
        }
    }
}

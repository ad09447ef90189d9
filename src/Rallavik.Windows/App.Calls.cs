using Avalonia.Threading;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows;

/// <summary>The voice client, and the AppState call events joined to the App's call handling.</summary>
public partial class App
{
    private const int PhoneStatusRetries = 3;

    /// <summary>The one voice client, made the first time a call, a line or a registration needs it.</summary>
    private VoiceClient Voice
    {
        get
        {
            if (_voiceClient != null) return _voiceClient;
            var voice = new VoiceClient
            {
                TokenProvider = FetchVoiceTokenAsync,
                PresenceRegistrar = new PresenceRegistrar(this),
            };
            voice.EnginesRecheckRequested += (_, _) => _ = FetchVoiceTokenAsync();
            voice.SetRingtone(AppState.RingtoneId);
            voice.SetPreferredMicrophone(AudioInputSelection.Shared.PreferredName);
            _voiceClient = voice;
            return voice;
        }
    }

    /// <summary>This PC's id for the voice registration, kept across starts.</summary>
    private string VoiceDeviceId
    {
        get
        {
            if (_voiceDeviceId != null) return _voiceDeviceId;
            _voiceDeviceId = Settings.GetString("VoiceDeviceId");
            if (string.IsNullOrEmpty(_voiceDeviceId))
            {
                _voiceDeviceId = Guid.NewGuid().ToString("N");
                Settings.SetString("VoiceDeviceId", _voiceDeviceId);
            }
            return _voiceDeviceId;
        }
    }

    private void InitializeCalls()
    {
        AppState.CallStartRequested += (_, target) => StartCall(target.Number, target.Name);
        AppState.CallHangUpRequested += (_, _) => HangUp();
        AppState.CallDismissRequested += (_, _) => DismissCall();
        AppState.CallAddRequested += (_, target) => AddToCall(target.Number, target.Name);
        AppState.CallRemoveRequested += (_, participant) => RemoveFromCall(participant);
        AppState.ParticipantRemoveRequested += (_, participant) => RemoveParticipant(participant);
        AppState.ParticipantAddRequested += (_, number) => AddParticipant(number);
        AppState.IncomingAnswerRequested += (_, _) => AnswerIncomingCall();
        AppState.IncomingDeclineRequested += (_, _) => DeclineIncomingCall();
        AppState.RingForIncomingCallsToggled += (_, on) =>
        {
            if (on)
            {
                RegisterForIncomingCalls();
                return;
            }
            _registeredForIncoming = false;
            _voiceClient?.Unregister();
        };
        AppState.ContactsWanted += (_, _) => LoadContacts();
        AppState.RingtoneChanged += (_, id) => _voiceClient?.SetRingtone(id);
        AppState.MeetingStartRequested += (_, _) => StartMeetingFromSetup();
        AudioInputSelection.Shared.Changed += (_, _) =>
            _voiceClient?.SetPreferredMicrophone(AudioInputSelection.Shared.PreferredName);
        AppState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.IsAuthenticated) && AppState.IsAuthenticated) StartCallsForAccount();
        };
        if (AppState.IsAuthenticated) StartCallsForAccount();
    }

    private void StartCallsForAccount()
    {
        RefreshPhoneReady();
        RegisterForIncomingCalls();
    }

    /// <summary>Signed out: no call, line, ring or registration is left behind.</summary>
    private void TeardownCalls()
    {
        if (AppState.CallIsActive) DismissCall();
        CloseBridge();
        AppState.IncomingNumber = null;
        AppState.IncomingName = null;
        _registeredForIncoming = false;
        _voiceClient?.Teardown();
        _phoneStatusTimer?.Stop();
        _phoneStatusTimer = null;
        _phoneStatusRetries = 0;
        AppState.CanAddParticipants = null;
        AppState.Contacts = Array.Empty<ApiService.Contact>();
        AppState.SuggestedPeople = Array.Empty<AppState.SuggestedPerson>();
    }

    /// <summary>A dial token for the voice page; the engines that come with it go to the voice client.</summary>
    private async Task<string> FetchVoiceTokenAsync()
    {
        var api = _apiService ?? throw new InvalidOperationException("Sign in to make calls.");
        var reply = await api.FetchVoiceTokenAsync();
        _voiceEngines = reply.Engines;
        await Dispatcher.UIThread.InvokeAsync(() => Voice.UseEngines(reply.Engines, reply.Token));
        return reply.Token;
    }

    /// <summary>Whether the account's phone is verified, which is what calls and added participants need.</summary>
    private void RefreshPhoneReady()
    {
        if (_apiService is not ApiService api || !AppState.IsAuthenticated) return;
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            ApiService.PhoneStatus? status = null;
            try
            {
                status = await api.FetchPhoneStatusAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[App] Phone status: " + ex.Message);
            }

            if (status == null)
            {
                // Offline or busy: ask again a few times rather than leave calls off until a restart.
                if (_phoneStatusRetries++ < PhoneStatusRetries && _phoneStatusTimer == null)
                {
                    _phoneStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                    _phoneStatusTimer.Tick += (_, _) =>
                    {
                        _phoneStatusTimer?.Stop();
                        _phoneStatusTimer = null;
                        RefreshPhoneReady();
                    };
                    _phoneStatusTimer.Start();
                }
                return;
            }

            _phoneStatusRetries = 0;
            AppState.CanAddParticipants = status.PhoneVerified;
        });
    }

    /// <summary>The address book and the recent calls, ranked into the people the picker suggests.</summary>
    private void LoadContacts()
    {
        if (_contactsLoading || _apiService is not ApiService api || !AppState.IsAuthenticated) return;
        _contactsLoading = true;
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                var contacts = await api.FetchContactsAsync();
                var recent = await api.FetchRecentCallsAsync();
                AppState.Contacts = contacts;
                AppState.SuggestedPeople = AppState.RankSuggested(recent, contacts);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[App] Contacts: " + ex.Message);
            }
            finally
            {
                _contactsLoading = false;
            }
        });
    }

    /// <summary>The address book's name for a number, matched on its last digits.</summary>
    private string? ContactName(string? number)
    {
        if (string.IsNullOrEmpty(number)) return null;
        var key = AppState.ContactKey(number);
        return AppState.Contacts.FirstOrDefault(contact => AppState.ContactKey(contact.PhoneNumber) == key)?.Name;
    }

    /// <summary>Rings a number into the recording meeting, opening the meeting's line first if needed.</summary>
    private void AddParticipant(string number)
    {
        var target = number.Trim();
        if (target.Length == 0 || _apiService is not ApiService api) return;
        AppState.AddParticipantMessage = null;

        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                if (_bridgeRoom is null)
                {
                    _bridgeOpening ??= OpenBridgeAsync();
                    await _bridgeOpening;
                }
                if (_bridgeRoom is not string room) return;
                if (!await api.AddMeetingParticipantAsync(room, target))
                    AppState.AddParticipantMessage = $"Rallavik would not call {target}. Check the number and your plan.";
                await RefreshParticipantsAsync();
            }
            catch (Exception ex)
            {
                _bridgeOpening = null;
                AppState.AddParticipantMessage = ex.Message;
                if (_bridgeRoom is null)
                {
                    AppState.BridgeMessage = ex.Message;
                    AppState.BridgePhase = BridgePhase.Failed;
                }
            }
        });
    }
}

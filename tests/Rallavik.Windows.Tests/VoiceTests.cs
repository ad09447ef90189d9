using Rallavik.Windows.Services;
using Rallavik.Windows.Services.Voice;
using Xunit;

namespace Rallavik.Windows.Tests;

public class VoicePagePolicyTests
{
    private static readonly VoiceEngines Both = VoiceEngines.Read("""{"voice":{"v":1,"incoming":["rallavik","twilio"]}}""");
    private static readonly VoiceEngines RallavikOnly = VoiceEngines.Read("""{"voice":{"v":1,"incoming":["rallavik"]}}""");

    [Fact]
    public void A_declared_rallavik_engine_without_its_bundle_loads_the_twilio_page()
    {
        Assert.Equal(VoicePageKind.Rallavik, VoicePagePolicy.Wanted(Both, bundleInBuild: true, unavailableThisRun: false));
        Assert.Equal(VoicePageKind.Twilio, VoicePagePolicy.Wanted(Both, bundleInBuild: false, unavailableThisRun: false));
        Assert.Equal(VoicePageKind.Twilio, VoicePagePolicy.Wanted(Both, bundleInBuild: true, unavailableThisRun: true));
    }

    [Fact]
    public void Twilio_is_dropped_only_when_undeclared_and_the_rallavik_page_is_wanted()
    {
        Assert.False(VoicePagePolicy.KeepsTwilio(RallavikOnly, VoicePageKind.Rallavik));
        Assert.True(VoicePagePolicy.KeepsTwilio(RallavikOnly, VoicePageKind.Twilio));
        Assert.True(VoicePagePolicy.KeepsTwilio(Both, VoicePageKind.Rallavik));
    }

    [Theory]
    [InlineData(false, false, false, false, VoicePageSwap.None)] // no page yet: the first load is the wanted one
    [InlineData(true, true, false, false, VoicePageSwap.AfterTheCall)] // a page still loading is never swapped
    [InlineData(true, false, true, false, VoicePageSwap.AfterTheCall)] // nor one holding a call
    [InlineData(true, false, false, true, VoicePageSwap.AfterTheCall)] // nor one with a dial queued
    [InlineData(true, false, false, false, VoicePageSwap.Now)]
    public void A_page_of_the_other_kind_is_swapped_only_when_idle(bool exists, bool loading, bool call, bool dial, VoicePageSwap expected)
    {
        Assert.Equal(expected, VoicePagePolicy.SwapFor(exists, VoicePageKind.Twilio, VoicePageKind.Rallavik, loading, call, dial));
    }

    [Fact]
    public void The_page_already_wanted_is_left_alone()
    {
        Assert.Equal(VoicePageSwap.None, VoicePagePolicy.SwapFor(true, VoicePageKind.Twilio, VoicePageKind.Twilio, false, false, false));
    }
}

public class VoiceEnginesTests
{
    [Fact]
    public void Reading_skips_unknown_and_repeated_engines_and_defaults_outgoing_to_twilio()
    {
        var engines = VoiceEngines.Read("""{"voice":{"v":1,"incoming":["sip","rallavik",3,"rallavik","twilio"],"outgoing":"sip"}}""");
        Assert.Equal(new[] { "rallavik", "twilio" }, engines.Incoming);
        Assert.Equal("twilio", engines.Outgoing);
        Assert.True(engines.Present);
    }

    [Theory]
    [InlineData("""{"voice":{"v":2,"incoming":["rallavik"]}}""")] // a block version this build predates
    [InlineData("""{"voice":{"v":"1","incoming":["rallavik"]}}""")]
    [InlineData("""{"voice":{"incoming":["sip"]}}""")] // nothing known left
    [InlineData("""{"voice":{"incoming":"rallavik"}}""")]
    [InlineData("not json")]
    public void Anything_unreadable_is_twilio_only(string reply)
    {
        var engines = VoiceEngines.Read(reply);
        Assert.False(engines.HasRallavik);
        Assert.True(engines.HasTwilio);
    }

    [Fact]
    public void The_order_of_the_engines_is_a_change_but_how_they_were_read_is_not()
    {
        var a = VoiceEngines.Read("""{"voice":{"v":1,"incoming":["rallavik","twilio"]}}""");
        var b = VoiceEngines.Read("""{"voice":{"v":1,"incoming":["twilio","rallavik"]}}""");
        var explicitTwilio = VoiceEngines.Read("""{"voice":{"v":1,"incoming":["twilio"],"outgoing":"twilio"}}""");

        Assert.True(a.SameAs(VoiceEngines.Read("""{"voice":{"incoming":["rallavik","twilio"]}}""")));
        Assert.False(a.SameAs(b));
        Assert.False(explicitTwilio.SameAs(VoiceEngines.Read("""{"voice":{"v":1,"incoming":["twilio"],"outgoing":"rallavik"}}""")));
        Assert.True(VoiceEngines.TwilioOnly.SameAs(explicitTwilio));
    }
}

public class VoiceRegistrationTests
{
    [Fact]
    public void Recovery_waits_grow_and_stop_growing_at_five_minutes()
    {
        Assert.Equal(5, VoiceRegistrationPolicy.RecoveryDelaySeconds(-1));
        Assert.Equal(5, VoiceRegistrationPolicy.RecoveryDelaySeconds(0));
        Assert.Equal(10, VoiceRegistrationPolicy.RecoveryDelaySeconds(1));
        Assert.Equal(300, VoiceRegistrationPolicy.RecoveryDelaySeconds(6));
        Assert.Equal(300, VoiceRegistrationPolicy.RecoveryDelaySeconds(int.MaxValue));
    }

    [Theory]
    [InlineData("register: ConnectionError (31005): no answer", true)]
    [InlineData("AccessTokenExpired (20104): Access token expired", true)]
    [InlineData("13224 +1 is not a valid phone number", false)]
    [InlineData("microphone: Permission denied", false)]
    public void Only_a_lost_registration_counts_as_a_lapse(string detail, bool lapse)
    {
        Assert.Equal(lapse, VoiceRegistrationPolicy.IsRegistrationLapse(detail));
    }

    [Fact]
    public void The_app_rings_for_a_waiting_call_until_answered_or_no_longer_wanted()
    {
        Assert.True(VoiceRegistrationPolicy.ShouldRing(VoiceClient.Phase.Incoming, wantsRegistration: true, incomingAnswered: false));
        Assert.False(VoiceRegistrationPolicy.ShouldRing(VoiceClient.Phase.Incoming, wantsRegistration: true, incomingAnswered: true));
        Assert.False(VoiceRegistrationPolicy.ShouldRing(VoiceClient.Phase.Incoming, wantsRegistration: false, incomingAnswered: false));
        Assert.False(VoiceRegistrationPolicy.ShouldRing(VoiceClient.Phase.Live, wantsRegistration: true, incomingAnswered: false));
    }

    [Fact]
    public void A_reply_with_a_half_presence_grant_is_not_a_registration()
    {
        Assert.Null(VoiceRegistrations.ParseReply("""{"deviceId":"pc1","receiveCalls":true,"presence":{"ticket":"t"}}""", out var problem));
        Assert.Equal("incomplete presence grant", problem);
        Assert.Null(VoiceRegistrations.ParseReply("""{"deviceId":"pc1"}""", out _));

        var reply = VoiceRegistrations.ParseReply(
            """{"deviceId":"pc1","receiveCalls":false,"presence":{"ticket":"t","signal":"s","expiresAt":20,"refreshAt":10}}""", out _);
        Assert.Equal(new PresenceGrant("t", "s", 20, 10), reply!.Presence);
    }

    [Fact]
    public void A_refused_registration_carries_the_sdk_code_and_the_servers_own()
    {
        var refused = VoiceRegistrations.ErrorFor(401, """{"code":4401,"message":"session expired"}""", null);
        Assert.Equal(20101, refused.Code);
        Assert.Equal(4401, refused.ServerCode);
        Assert.Equal("session expired", refused.Text);
        Assert.Equal(PresenceErrorKind.TicketRefused, PresencePolicy.Classify(refused.Message));

        Assert.Equal(PresenceErrorKind.Revoked, PresencePolicy.Classify(VoiceRegistrations.ErrorFor(404, "<html>", null).Message));
        Assert.Equal(PresenceErrorKind.Lapse, PresencePolicy.Classify(VoiceRegistrations.ErrorFor(null, null, "timed out").Message));
    }
}

public class PresenceKeeperTests
{
    private sealed class Page : IPresencePage
    {
        public bool IsReady { get; set; }
        public List<string> Calls { get; } = new();
        public void Register(string configJson) => Calls.Add("register " + configJson);
        public void Wake() => Calls.Add("wake");
        public void Unregister() => Calls.Add("unregister");
        public void RegistrarDone(string id, string resultJson) => Calls.Add($"done {id} {resultJson}");
        public void RegistrarFailed(string id, int code, string text, int? serverCode) => Calls.Add($"failed {id} {code} {text} {serverCode}");
    }

    private sealed class Registrar : IPresenceRegistrar
    {
        public TaskCompletionSource<RegistrationReply> Reply { get; set; } = new();
        public string DeviceId => "pc-1";
        public string OsVersion => "10.0.22631";
        public string AppVersion => "1.2.3";
        public bool DebugBuild => false;
        public Task<RegistrationReply> RegisterAsync(string sdkVersion, CancellationToken ct) => Reply.Task;
        public Task<RegistrationReply> SetReceiveCallsAsync(bool on, CancellationToken ct) => Reply.Task;
        public Task RemoveAsync(CancellationToken ct) => Reply.Task;
    }

    private readonly Page _page = new();
    private readonly Registrar _registrar = new();
    private readonly List<TimeSpan> _waits = new();
    private DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    private PresenceKeeper Keeper() => new(_page, _registrar, () => _now, (wait, _) =>
    {
        _waits.Add(wait);
        return Task.CompletedTask;
    }, _ => { });

    [Fact]
    public void Start_waits_for_the_page_and_registers_with_this_pcs_config()
    {
        var keeper = Keeper();
        keeper.Start();
        Assert.Empty(_page.Calls);

        _page.IsReady = true;
        keeper.OnPageReady();
        Assert.Equal("""register {"deviceId":"pc-1","osVersion":"10.0.22631","appVersion":"1.2.3","debugBuild":false}""", Assert.Single(_page.Calls));
    }

    [Fact]
    public async Task A_refused_ticket_asks_for_a_recheck_and_registers_again_after_the_policy_wait()
    {
        _page.IsReady = true;
        var keeper = Keeper();
        var rechecks = new List<string>();
        keeper.RecheckRequested += (_, why) => rechecks.Add(why);
        keeper.Start();

        keeper.OnPresenceError("20101 ticket refused");
        await keeper.PendingRecovery!;

        Assert.Equal(new[] { "ticketrefused" }, rechecks);
        Assert.Equal(new[] { TimeSpan.FromSeconds(VoiceRegistrationPolicy.RecoveryDelaySeconds(0)) }, _waits);
        Assert.Equal(2, _page.Calls.Count(c => c.StartsWith("register")));
    }

    [Fact]
    public void An_unknown_error_or_a_revoke_does_not_retry()
    {
        _page.IsReady = true;
        var keeper = Keeper();
        keeper.Start();
        keeper.OnPresenceError("53001 revoked");
        keeper.OnPresenceError("99999 something");
        Assert.Null(keeper.PendingRecovery);
    }

    [Fact]
    public async Task A_registrar_answer_that_arrives_after_stop_never_reaches_the_page()
    {
        _page.IsReady = true;
        var keeper = Keeper();
        keeper.Start();
        var request = keeper.OnRegistrarRequestAsync("""{"id":"r1","op":"register","sdk":"2.0"}""");
        keeper.Stop("signed out");
        _registrar.Reply.SetResult(new RegistrationReply("pc-1", true, null));
        await request;

        Assert.DoesNotContain(_page.Calls, c => c.StartsWith("done"));
    }

    [Fact]
    public async Task A_failed_registrar_call_is_answered_with_its_codes()
    {
        _page.IsReady = true;
        var keeper = Keeper();
        keeper.Start();
        _registrar.Reply.SetException(VoiceRegistrations.ErrorFor(403, """{"code":7,"message":"not on this plan"}""", null));
        await keeper.OnRegistrarRequestAsync("""{"id":"r2","op":"receiveCalls","on":true}""");
        await keeper.OnRegistrarRequestAsync("""{"id":"r3","op":"receiveCalls"}""");

        Assert.Contains("failed r2 31201 not on this plan 7", _page.Calls);
        Assert.Contains("failed r3 31400 unknown registrar call receiveCalls ", _page.Calls);
    }

    [Fact]
    public void Two_wakes_together_act_once_and_a_registered_page_is_only_woken()
    {
        _page.IsReady = true;
        var keeper = Keeper();
        keeper.Start();
        keeper.OnPresence("registered");
        keeper.OnWake("resume");
        _now += TimeSpan.FromSeconds(1);
        keeper.OnWake("network");
        _now += TimeSpan.FromSeconds(5);
        keeper.OnWake("network");

        Assert.Equal(2, _page.Calls.Count(c => c == "wake"));
        Assert.Single(_page.Calls, c => c.StartsWith("register"));
    }
}

namespace Rallavik.Windows.Services.Voice;

/// <summary>Which voice page the hidden WebView loads. Twilio first: it is the page every build has.</summary>
public enum VoicePageKind
{
    Twilio,
    Rallavik
}

/// <summary>What <see cref="VoicePagePolicy.SwapFor"/> asks of the page already loaded.</summary>
public enum VoicePageSwap
{
    None,
    Now,
    AfterTheCall
}

/*
 * Holds two HTML engine pages as string constants for a WebView2 host, and finds the embedded
 * script bundle the second page loads. Each page reports to the host with
 * chrome.webview.postMessage events such as ready, incoming and disconnected, and the host drives
 * it through the window.ss functions it defines. One current call and one ringing invite decide
 * whether a new invite is rejected or let go. On the Rallavik page, presence registrar calls are
 * posted as 'registrar' messages and settled by ssRegistrarDone or ssRegistrarFailed, or rejected
 * after 20 seconds. BundleResources maps prefixed resources to served names; HasRallavikBundle
 * caches whether the bundle is there.
 */
using System.Reflection;

namespace Rallavik.Windows.Services.Voice;

/// <summary>
/// The embedded voice engine pages and the Rallavik Voice
/// bundle the engine page imports, which the build stamps from the Voice
/// SDK's own output (ADR-008).
/// </summary>
public static class VoicePages
{
    /// <summary>
    /// The engine page: the bundle and Twilio's pinned Voice SDK load
    /// from the local origin.
    /// </summary>
    public const string Twilio = """
                                 <!doctype html><html><head><meta charset="utf-8">
                                 <script src="https://cdn.jsdelivr.net/npm/@twilio/voice-sdk@2.18.5/dist/twilio.min.js" integrity="sha384-LUG7DmzDPWNKRYoqyGpV4d/IByMLiya/oUhMSc/4/6hi0wbzO/8PffM4lzeFEYS8" crossorigin="anonymous"></script>
                                 </head><body><script>
                                 const post = (event, detail) => window.chrome.webview.postMessage({ event, detail: detail || '' });
                                 let device = null, call = null, incoming = null;
                                 let hangUpRequested = false;
                                 // The app rings for an incoming call itself when it has a tone; the
                                 // SDK's ring, played through an AudioContext nothing resumes, is then
                                 // off so a call never rings twice. Until the app says so, the SDK rings.
                                 let nativeRing = false;
                                 const applyRing = () => { try { if (device && device.audio) device.audio.incoming(!nativeRing); } catch (e) {} };
                                 window.ssSetNativeRing = (on) => { nativeRing = !!on; applyRing(); };
                                 // The context the SDK's sounds play through, for the log: suspended or
                                 // interrupted, its ring is silent.
                                 const ringContextState = () => { try { const ctx = Twilio.Device.audioContext; return ctx ? ctx.state : 'none'; } catch (e) { return 'unknown'; } };
                                 // Wires a call's events; `call` is set by whoever owns the call (connect
                                 // or answer), never here: a ringing call that is declined must not be
                                 // left as the current call, or every later one is rejected on arrival.
                                 const wireCall = (c) => {
                                   c.on('accept', () => {
                                     // A line muted before it was up is muted again as it connects: the
                                     // SDK may only have had its microphone track from here on.
                                     if (micMuted && call === c) { applyMute(c); post('status', 'line muted as it connected'); }
                                     post('live', (c.parameters && c.parameters.CallSid) || '');
                                   });
                                   c.on('ringing', hasEarlyMedia => post('status', 'ringing early=' + hasEarlyMedia));
                                   c.on('reconnecting', e => post('status', 'reconnecting ' + (e && e.message || '')));
                                   c.on('warning', (name) => post('status', 'warning ' + name));
                                   c.on('disconnect', () => { if (call === c) call = null; post('disconnected'); });
                                   c.on('cancel', () => { if (incoming === c) incoming = null; if (call === c) call = null; post('disconnected'); });
                                   c.on('reject', () => { if (incoming === c) incoming = null; if (call === c) call = null; post('disconnected'); });
                                   c.on('error', e => post('error', (e && e.code ? e.code + ' ' : '') + (e && e.message ? e.message : String(e))));
                                 };
                                 const ensureDevice = (token) => {
                                   if (device) return device;
                                   device = new Twilio.Device(token, { codecPreferences: ['opus', 'pcmu'], logLevel: 'error' });
                                   applyRing();
                                   // A device error while a call is up (a signalling blip, 31005) does not
                                   // end the call; reported as status so the call UI stays honest.
                                   device.on('error', e => post(call ? 'status' : 'error', (call ? 'device error: ' : '') + (e && e.message ? e.message : String(e))));
                                   device.on('registered', () => post('status', 'device registered'));
                                   device.on('unregistered', () => post('status', 'device unregistered'));
                                   device.on('tokenWillExpire', () => post('tokenWillExpire'));
                                   device.on('incoming', (c) => {
                                     // A second call while one is up or rings: let the phone take it.
                                     if (call || incoming) { try { c.reject(); } catch (e) {} return; }
                                     incoming = c;
                                     wireCall(c);
                                     post('status', 'incoming ring: ' + (nativeRing ? 'app' : 'sdk') + ', sdk audio context ' + ringContextState());
                                     post('incoming', (c.parameters && c.parameters.From) || '');
                                   });
                                   return device;
                                 };
                                 window.ssRegister = async (token) => {
                                   try {
                                     const d = ensureDevice(token);
                                     try { d.updateToken(token); } catch (e) {}
                                     if (d.state === 'registered') { post('status', 'registered for incoming calls'); return; }
                                     await d.register();
                                     post('status', 'registered for incoming calls');
                                   } catch (e) {
                                     post('error', 'register: ' + (e && e.message ? e.message : String(e)));
                                     // A device that cannot register is dropped, so the next attempt builds
                                     // a fresh one instead of nursing a dead socket.
                                     if (!call && device) { try { device.destroy(); } catch (e2) {} device = null; }
                                   }
                                 };
                                 window.ssUnregister = async () => { try { if (device) await device.unregister(); } catch (e) {} };
                                 // The chosen microphone, by label. The browser's device ids are its own,
                                 // so the match is on the name Windows shows (which may be cut short);
                                 // empty means the system default.
                                 let preferredMic = '';
                                 const applyMic = async () => {
                                   if (!device || !device.audio) return;
                                   try {
                                     if (!preferredMic) { await device.audio.unsetInputDevice(); if (micMuted) applyMute(call); return; }
                                     const devices = await navigator.mediaDevices.enumerateDevices();
                                     const match = devices.find(d => d.kind === 'audioinput' && d.label && (d.label === preferredMic || d.label.indexOf(preferredMic) >= 0 || preferredMic.indexOf(d.label) >= 0));
                                     if (match) { await device.audio.setInputDevice(match.deviceId); post('status', 'microphone set to ' + match.label); }
                                     else post('status', 'microphone "' + preferredMic + '" not found, using default');
                                   } catch (e) { post('status', 'microphone switch failed: ' + (e && e.message ? e.message : String(e))); }
                                   // A switched microphone is a new track: a muted line stays muted.
                                   if (micMuted) applyMute(call);
                                 };
                                 window.ssSetMic = (name) => { preferredMic = name || ''; applyMic(); };
                                 // The meeting's Mute on its line: the callers stop hearing this PC.
                                 // Wanted before the line is up as well; a plain or answered call
                                 // always starts heard, a meeting's Mute is never carried into one.
                                 let micMuted = false;
                                 const applyMute = (c) => {
                                   if (!c || !c.mute) return;
                                   try { c.mute(micMuted); } catch (e) { post('status', 'line mute failed: ' + (e && e.message ? e.message : String(e))); }
                                 };
                                 window.ssSetMuted = (on) => {
                                   micMuted = !!on;
                                   applyMute(call);
                                   post('status', call ? (micMuted ? 'line muted' : 'line unmuted') : (micMuted ? 'line muted when it connects' : 'line mute cleared'));
                                 };
                                 window.ssUpdateToken = (token) => { try { if (device) device.updateToken(token); } catch (e) {} };
                                 window.ssAnswer = async () => { try { hangUpRequested = false; micMuted = false; if (incoming) { const c = incoming; incoming = null; call = c; await applyMic(); c.accept(); } } catch (e) { post('error', String(e)); } };
                                 window.ssReject = () => { try { if (incoming) { incoming.reject(); incoming = null; } } catch (e) {} };
                                 window.ssConnect = async (token, params) => {
                                   hangUpRequested = false;
                                   if (!(params && params.meetingConference)) micMuted = false;
                                   try {
                                     // Take the microphone first and say how it went: the SDK would
                                     // otherwise sit in "connecting" without a word.
                                     try {
                                       const probe = await navigator.mediaDevices.getUserMedia({ audio: true });
                                       post('status', 'microphone ok (' + probe.getAudioTracks().length + ' track)');
                                       probe.getTracks().forEach(t => t.stop());
                                     } catch (e) { post('error', 'microphone: ' + (e && e.message ? e.message : String(e))); return; }
                                     const d = ensureDevice(token);
                                     d.updateToken(token);
                                     await applyMic();
                                     const c = await d.connect({ params });
                                     // Hang up pressed while the call was being set up: end it now.
                                     if (hangUpRequested) { try { c.disconnect(); } catch (e) {} post('disconnected'); return; }
                                     call = c;
                                     wireCall(c);
                                     // Muted from the first moment, before the line is even answered.
                                     if (micMuted) applyMute(c);
                                     post('connecting');
                                   } catch (e) { post('error', e && e.message ? e.message : String(e)); }
                                 };
                                 window.ssHangUp = () => { hangUpRequested = true; try { if (call) { call.disconnect(); call = null; } } catch (e) {} };
                                 window.addEventListener('load', () => post(typeof Twilio === 'undefined' ? 'error' : 'ready', typeof Twilio === 'undefined' ? 'Voice SDK did not load' : ''));
                                 </script></body></html>
                                 """;

    /// <summary>
    /// The engine page for Rallavik Voice: the
    /// bundle and its SDK vendor chunk travel as separate files and are
    /// imported here, with a relative specifier the vendor chunk's own
    /// internal import statements rely on too. Presence and an
    /// outgoing call on the same page both ring, and a call ringing
    /// where an earlier one still rings is let go of to the phone
    /// without a reply. Registers as "app-registrar": the bundle's
    /// registrar answers the open, refresh and close calls by posting
    /// to the app and waiting for its answer.
    /// </summary>
    public const string Rallavik = "<!doctype html><html><head><meta charset=\"utf-8\">\n"
        + "<script src=\"https://cdn.jsdelivr.net/npm/@twilio/voice-sdk@2.18.5/dist/twilio.min.js\" integrity=\"sha384-LUG7DmzDPWNKRYoqyGpV4d/IByMLiya/oUhMSc/4/6hi0wbzO/8PffM4lzeFEYS8\" crossorigin=\"anonymous\"></script>\n"
        + "<script src=\"rallavik-voice.js\"></script>\n"
        + "</head><body><script>\n"
        + "const post = (event, detail) => window.chrome.webview.postMessage({ event, detail: detail || '' });\n"
        + "const errText = (e) => (e && e.message ? e.message : String(e));\n"
        + "// Two engines in one page. `device` is Twilio's, as on the Twilio page;\n"
        + "// `ssv` is Rallavik Voice's, built from the presence grant the app\n"
        + "// fetched from the API. `call` and `incoming` hold a call of either.\n"
        + "let device = null, ssv = null, call = null, incoming = null;\n"
        + "const fromSsv = new WeakSet();\n"
        + "const ssvBusy = () => !!((call && fromSsv.has(call)) || (incoming && fromSsv.has(incoming)));\n"
        + "let hangUpRequested = false;\n"
        + "// The app rings for an incoming call itself when it has a tone; the\n"
        + "// SDKs' rings are then off so a call never rings twice.\n"
        + "let nativeRing = false;\n"
        + "const applyRing = () => {\n"
        + "  try { if (device && device.audio) device.audio.incoming(!nativeRing); } catch (e) {}\n"
        + "  try { if (ssv && ssv.audio && ssv.audio.incoming) ssv.audio.incoming(!nativeRing); } catch (e) {}\n"
        + "};\n"
        + "window.ssSetNativeRing = (on) => { nativeRing = !!on; applyRing(); };\n"
        + "const ringContextState = () => { try { const ctx = Twilio.Device.audioContext; return ctx ? ctx.state : 'none'; } catch (e) { return 'unknown'; } };\n"
        + "// Why an SDK call was cancelled (answered_elsewhere, caller_hung_up,\n"
        + "// deadline, failed), however the SDK hands it over. Twilio gives none.\n"
        + "const cancelReason = (c, arg) => {\n"
        + "  const r = (typeof arg === 'string' && arg) || (arg && typeof arg.reason === 'string' && arg.reason) || (typeof c.cancelReason === 'string' && c.cancelReason) || '';\n"
        + "  return /^[a-z_]{1,32}$/.test(r) ? r : '';\n"
        + "};\n"
        + "// A Twilio call's events, exactly as on the Twilio page; `call` is set by\n"
        + "// whoever owns the call (connect or answer), never here: a ringing call\n"
        + "// that is declined must not be left as the current call, or every later\n"
        + "// one is rejected on arrival.\n"
        + "const wireCall = (c) => {\n"
        + "  c.on('accept', () => {\n"
        + "    // A line muted before it was up is muted again as it connects.\n"
        + "    if (micMuted && call === c) { applyMute(c); post('status', 'line muted as it connected'); }\n"
        + "    post('live', (c.parameters && c.parameters.CallSid) || '');\n"
        + "  });\n"
        + "  c.on('ringing', hasEarlyMedia => post('status', 'ringing early=' + hasEarlyMedia));\n"
        + "  c.on('reconnecting', e => post('status', 'reconnecting ' + (e && e.message || '')));\n"
        + "  c.on('warning', (name) => post('status', 'warning ' + name));\n"
        + "  c.on('disconnect', () => { if (call === c) call = null; post('disconnected'); });\n"
        + "  c.on('cancel', () => { if (incoming === c) incoming = null; if (call === c) call = null; post('disconnected'); });\n"
        + "  c.on('reject', () => { if (incoming === c) incoming = null; if (call === c) call = null; post('disconnected'); });\n"
        + "  c.on('error', e => post('error', (e && e.code ? e.code + ' ' : '') + errText(e)));\n"
        + "};\n"
        + "// A Rallavik call: the same events, with the differences above. One\n"
        + "// end per call, whichever of cancel, reject or disconnect comes first.\n"
        + "// Calls the app is ending (Decline, Hang up) are still its to hear\n"
        + "// about, though the page has let go of them already.\n"
        + "const ssvEnding = new WeakSet();\n"
        + "const shown = (c) => incoming === c || call === c || ssvEnding.has(c);\n"
        + "const wireSsvCall = (c) => {\n"
        + "  fromSsv.add(c);\n"
        + "  let ended = false;\n"
        + "  const end = (reason) => {\n"
        + "    if (ended) return;\n"
        + "    ended = true;\n"
        + "    const onScreen = shown(c);\n"
        + "    if (incoming === c) incoming = null;\n"
        + "    if (call === c) call = null;\n"
        + "    if (!onScreen) { post('status', 'a rallavik call not on screen ended' + (reason ? ': ' + reason : '')); return; }\n"
        + "    if (reason) post('status', 'cancelled: ' + reason);\n"
        + "    post('disconnected', reason);\n"
        + "  };\n"
        + "  c.on('accept', () => {\n"
        + "    if (call !== c) return;\n"
        + "    if (micMuted) { applyMute(c); post('status', 'line muted as it connected'); }\n"
        + "    post('live', (c.parameters && c.parameters.CallSid) || '');\n"
        + "  });\n"
        + "  c.on('reconnecting', e => post('status', 'reconnecting ' + (e && e.message || '')));\n"
        + "  c.on('reconnected', () => post('status', 'reconnected'));\n"
        + "  c.on('warning', (name) => post('status', 'warning ' + name));\n"
        + "  c.on('disconnect', () => end(''));\n"
        + "  c.on('reject', () => end(''));\n"
        + "  c.on('cancel', (arg) => end(cancelReason(c, arg)));\n"
        + "  // Only a call this PC answered can fail on screen; before that the\n"
        + "  // other devices still ring and nothing here is the user's.\n"
        + "  c.on('error', e => {\n"
        + "    const text = (e && e.code && errText(e).indexOf(String(e.code)) < 0 ? e.code + ' ' : '') + errText(e);\n"
        + "    if (call === c) post('error', text); else post('status', 'rallavik call error: ' + text);\n"
        + "  });\n"
        + "};\n"
        + "// An invite this PC will not show: let go of it without a reply.\n"
        + "const letGo = (c, why) => {\n"
        + "  try { if (c.ignore) c.ignore(); } catch (e) {}\n"
        + "  post('status', why);\n"
        + "};\n"
        + "const ensureDevice = (token) => {\n"
        + "  if (device) return device;\n"
        + "  device = new Twilio.Device(token, { codecPreferences: ['opus', 'pcmu'], logLevel: 'error' });\n"
        + "  applyRing();\n"
        + "  // A device error while a call is up (a signalling blip, 31005) does not\n"
        + "  // end the call; reported as status so the call UI stays honest.\n"
        + "  device.on('error', e => post(call ? 'status' : 'error', (call ? 'device error: ' : '') + errText(e)));\n"
        + "  device.on('registered', () => post('status', 'device registered'));\n"
        + "  device.on('unregistered', () => post('status', 'device unregistered'));\n"
        + "  device.on('tokenWillExpire', () => post('tokenWillExpire'));\n"
        + "  device.on('incoming', (c) => {\n"
        + "    // A second call while one is up or a Twilio call rings: let the phone take it.\n"
        + "    if (call || (incoming && !fromSsv.has(incoming))) { try { c.reject(); } catch (e) {} return; }\n"
        + "    // A Rallavik call rings here already: one call on screen at a\n"
        + "    // time, and the phone still rings for this one.\n"
        + "    if (incoming && fromSsv.has(incoming)) { letGo(c, 'twilio invite let go: a rallavik call rings'); return; }\n"
        + "    incoming = c;\n"
        + "    wireCall(c);\n"
        + "    post('status', 'incoming ring: ' + (nativeRing ? 'app' : 'sdk') + ', sdk audio context ' + ringContextState());\n"
        + "    post('incoming', (c.parameters && c.parameters.From) || '');\n"
        + "  });\n"
        + "  return device;\n"
        + "};\n"
        + "window.ssRegister = async (token) => {\n"
        + "  try {\n"
        + "    const d = ensureDevice(token);\n"
        + "    try { d.updateToken(token); } catch (e) {}\n"
        + "    if (d.state === 'registered') { post('status', 'registered for incoming calls'); return; }\n"
        + "    await d.register();\n"
        + "    post('status', 'registered for incoming calls');\n"
        + "  } catch (e) {\n"
        + "    post('error', 'register: ' + errText(e));\n"
        + "    // A device that cannot register is dropped, so the next attempt builds\n"
        + "    // a fresh one instead of nursing a dead socket.\n"
        + "    if (!call && device) { try { device.destroy(); } catch (e2) {} device = null; }\n"
        + "  }\n"
        + "};\n"
        + "window.ssUnregister = async () => { try { if (device) await device.unregister(); } catch (e) {} };\n"
        + "// ── Rallavik Voice: this PC's presence ──\n"
        + "// The SDK keeps the presence socket; the app runs its registrar and\n"
        + "// tells it about a wake.\n"
        + "const SSV_TOKEN = 'app-registrar';\n"
        + "let presenceConfig = null;\n"
        + "const readConfig = (json) => {\n"
        + "  try {\n"
        + "    const c = typeof json === 'string' ? JSON.parse(json) : json;\n"
        + "    return c && typeof c.deviceId === 'string' && typeof c.osVersion === 'string' ? c : null;\n"
        + "  } catch (e) { return null; }\n"
        + "};\n"
        + "const ssvError = (code, text, serverCode) => {\n"
        + "  try { return new Rallavik.RallavikError(code, text, serverCode == null ? undefined : { serverCode }); }\n"
        + "  catch (e) { const err = new Error(text); err.code = code; return err; }\n"
        + "};\n"
        + "// The SDK's registrar, answered by the app (POST, PATCH, DELETE\n"
        + "// /api/voice/v1/registrations with its session). 20 s at most, as the\n"
        + "// SDK's own registrar.\n"
        + "let registrarSeq = 0;\n"
        + "const registrarWaits = new Map();\n"
        + "const askApp = (op, extra) => new Promise((resolve, reject) => {\n"
        + "  const id = 'r' + (++registrarSeq);\n"
        + "  const timer = setTimeout(() => { if (registrarWaits.delete(id)) reject(ssvError(31005, 'the app did not answer the registrar call')); }, 20000);\n"
        + "  registrarWaits.set(id, { resolve, reject, timer });\n"
        + "  post('registrar', JSON.stringify(Object.assign({ id, op, sdk: String(Rallavik.version || '') }, extra || {})));\n"
        + "});\n"
        + "window.ssRegistrarDone = (id, json) => {\n"
        + "  const w = registrarWaits.get(id);\n"
        + "  if (!w) return;\n"
        + "  registrarWaits.delete(id);\n"
        + "  clearTimeout(w.timer);\n"
        + "  try { w.resolve(JSON.parse(json)); } catch (e) { w.reject(ssvError(31301, 'the registrar answer did not read')); }\n"
        + "};\n"
        + "window.ssRegistrarFailed = (id, code, text, serverCode) => {\n"
        + "  const w = registrarWaits.get(id);\n"
        + "  if (!w) return;\n"
        + "  registrarWaits.delete(id);\n"
        + "  clearTimeout(w.timer);\n"
        + "  w.reject(ssvError(code, text, serverCode));\n"
        + "};\n"
        + "const appRegistrar = {\n"
        + "  register: () => askApp('register'),\n"
        + "  setReceiveCalls: (on) => askApp('receiveCalls', { on: !!on }),\n"
        + "  remove: () => askApp('remove').then(() => undefined)\n"
        + "};\n"
        + "let ssvRetired = false;\n"
        + "const presenceDevice = (cfg) => {\n"
        + "  if (ssv) return ssv;\n"
        + "  ssvRetired = false;\n"
        + "  ssv = new Rallavik.Device(SSV_TOKEN, {\n"
        + "    platform: 'windows', osVersion: cfg.osVersion, deviceId: cfg.deviceId, appVersion: cfg.appVersion || undefined,\n"
        + "    debugBuild: !!cfg.debugBuild, codecPreferences: ['opus', 'pcmu'], logLevel: 'error', registrar: appRegistrar\n"
        + "  });\n"
        + "  applyRing();\n"
        + "  ssv.on('registering', () => post('presence', 'registering'));\n"
        + "  ssv.on('registered', () => post('presence', 'registered'));\n"
        + "  ssv.on('unregistered', () => post('presence', 'unregistered'));\n"
        + "  ssv.on('error', e => {\n"
        + "    // Retired by the server (revoked) or taken over (4409): the ticket\n"
        + "    // it holds must not bring it back, the API decides again.\n"
        + "    if (e && e.code === 53001) ssvRetired = true;\n"
        + "    post('presenceError', (e && e.code && errText(e).indexOf(String(e.code)) < 0 ? e.code + ' ' : '') + errText(e));\n"
        + "  });\n"
        + "  ssv.on('incoming', (c) => {\n"
        + "    // Busy with a call or another invite: let go of without a reply, so\n"
        + "    // a busy PC never attaches and never declines a call another\n"
        + "    // device can take.\n"
        + "    if (call || incoming) { fromSsv.add(c); letGo(c, 'rallavik invite dropped: busy'); return; }\n"
        + "    incoming = c;\n"
        + "    wireSsvCall(c);\n"
        + "    post('status', 'incoming ring (rallavik): ' + (nativeRing ? 'app' : 'sdk'));\n"
        + "    post('incoming', (c.parameters && c.parameters.From) || '');\n"
        + "  });\n"
        + "  return ssv;\n"
        + "};\n"
        + "const dropPresenceDevice = () => {\n"
        + "  if (!ssv || ssvBusy()) return;\n"
        + "  try { ssv.destroy(); } catch (e) {}\n"
        + "  ssv = null;\n"
        + "};\n"
        + "window.ssPresenceRegister = async (json) => {\n"
        + "  const cfg = readConfig(json);\n"
        + "  if (!cfg) { post('presenceError', 'register: no device config'); return; }\n"
        + "  presenceConfig = cfg;\n"
        + "  // After a revoke a new device, so the register asks the API for a\n"
        + "  // grant instead of reusing the ticket the old one holds. Never under\n"
        + "  // a call: that call lives on the old device.\n"
        + "  if (ssv && ssvRetired && !ssvBusy()) { dropPresenceDevice(); post('status', 'presence device replaced after a revoke'); }\n"
        + "  let d;\n"
        + "  try { d = presenceDevice(cfg); } catch (e) { post('presenceError', 'register: ' + errText(e)); return; }\n"
        + "  if (d.state === 'registered') { post('presence', 'registered'); return; }\n"
        + "  // register() also ends a pause after a refused session or a stop.\n"
        + "  // A failure was told already, as the SDK's `error` (presenceError).\n"
        + "  try { await d.register(); } catch (e) {}\n"
        + "};\n"
        + "// After sleep or a network change: the SDK drops its socket without a\n"
        + "// handshake and registers again.\n"
        + "window.ssPresenceWake = () => {\n"
        + "  if (!ssv) { if (presenceConfig) window.ssPresenceRegister(presenceConfig); return; }\n"
        + "  try {\n"
        + "    if (typeof ssv.wake === 'function') { ssv.wake(); post('status', 'presence woken'); return; }\n"
        + "  } catch (e) { post('presenceError', 'wake: ' + errText(e)); }\n"
        + "  // No wake in this SDK: a new device; the server closes the old socket (4409).\n"
        + "  if (ssvBusy()) return;\n"
        + "  dropPresenceDevice();\n"
        + "  if (presenceConfig) window.ssPresenceRegister(presenceConfig);\n"
        + "};\n"
        + "window.ssPresenceUnregister = async () => {\n"
        + "  presenceConfig = null;\n"
        + "  try { if (ssv) await ssv.unregister(); } catch (e) {}\n"
        + "  dropPresenceDevice();\n"
        + "  post('presence', 'unregistered');\n"
        + "};\n"
        + "// The chosen microphone, by label, on both engines. The browser's\n"
        + "// device ids are its own, so the match is on the name Windows shows\n"
        + "// (which may be cut short); empty means the system default.\n"
        + "let preferredMic = '';\n"
        + "const applyMic = async () => {\n"
        + "  const targets = [device, ssv].filter(d => d && d.audio && d.audio.setInputDevice);\n"
        + "  if (!targets.length) return;\n"
        + "  try {\n"
        + "    if (!preferredMic) { for (const d of targets) await d.audio.unsetInputDevice(); if (micMuted) applyMute(call); return; }\n"
        + "    const devices = await navigator.mediaDevices.enumerateDevices();\n"
        + "    const match = devices.find(d => d.kind === 'audioinput' && d.label && (d.label === preferredMic || d.label.indexOf(preferredMic) >= 0 || preferredMic.indexOf(d.label) >= 0));\n"
        + "    if (match) { for (const d of targets) await d.audio.setInputDevice(match.deviceId); post('status', 'microphone set to ' + match.label); }\n"
        + "    else {\n"
        + "      post('status', 'microphone \"' + preferredMic + '\" not found, using default');\n"
        + "      // Twilio's device falls back to the default by itself; ours is\n"
        + "      // told, so it never asks for a microphone that is gone.\n"
        + "      if (ssv && ssv.audio && ssv.audio.unsetInputDevice) await ssv.audio.unsetInputDevice();\n"
        + "    }\n"
        + "  } catch (e) { post('status', 'microphone switch failed: ' + errText(e)); }\n"
        + "  // A switched microphone is a new track: a muted line stays muted.\n"
        + "  if (micMuted) applyMute(call);\n"
        + "};\n"
        + "window.ssSetMic = (name) => { preferredMic = name || ''; applyMic(); };\n"
        + "// The meeting's Mute on its line: the callers stop hearing this PC.\n"
        + "let micMuted = false;\n"
        + "const applyMute = (c) => {\n"
        + "  if (!c || !c.mute) return;\n"
        + "  try { c.mute(micMuted); } catch (e) { post('status', 'line mute failed: ' + errText(e)); }\n"
        + "};\n"
        + "window.ssSetMuted = (on) => {\n"
        + "  micMuted = !!on;\n"
        + "  applyMute(call);\n"
        + "  post('status', call ? (micMuted ? 'line muted' : 'line unmuted') : (micMuted ? 'line muted when it connects' : 'line mute cleared'));\n"
        + "};\n"
        + "window.ssUpdateToken = (token) => { try { if (device) device.updateToken(token); } catch (e) {} };\n"
        + "window.ssAnswer = async () => { try { hangUpRequested = false; micMuted = false; if (incoming) { const c = incoming; incoming = null; call = c; await applyMic(); c.accept(); } } catch (e) { post('error', String(e)); } };\n"
        + "window.ssReject = () => { try { if (incoming) { if (fromSsv.has(incoming)) ssvEnding.add(incoming); incoming.reject(); incoming = null; } } catch (e) {} };\n"
        + "// Outgoing calls and the meeting line stay on Twilio until M1.\n"
        + "window.ssConnect = async (token, params) => {\n"
        + "  hangUpRequested = false;\n"
        + "  if (!(params && params.meetingConference)) micMuted = false;\n"
        + "  try {\n"
        + "    try {\n"
        + "      const probe = await navigator.mediaDevices.getUserMedia({ audio: true });\n"
        + "      post('status', 'microphone ok (' + probe.getAudioTracks().length + ' track)');\n"
        + "      probe.getTracks().forEach(t => t.stop());\n"
        + "    } catch (e) { post('error', 'microphone: ' + errText(e)); return; }\n"
        + "    const d = ensureDevice(token);\n"
        + "    d.updateToken(token);\n"
        + "    await applyMic();\n"
        + "    const c = await d.connect({ params });\n"
        + "    if (hangUpRequested) { try { c.disconnect(); } catch (e) {} post('disconnected'); return; }\n"
        + "    call = c;\n"
        + "    wireCall(c);\n"
        + "    if (micMuted) applyMute(c);\n"
        + "    post('connecting');\n"
        + "  } catch (e) { post('error', errText(e)); }\n"
        + "};\n"
        + "window.ssHangUp = () => { hangUpRequested = true; try { if (call) { if (fromSsv.has(call)) ssvEnding.add(call); call.disconnect(); call = null; } } catch (e) {} };\n"
        + "window.addEventListener('load', () => {\n"
        + "  if (typeof Twilio === 'undefined') { post('error', 'Voice SDK did not load'); return; }\n"
        + "  if (typeof Rallavik === 'undefined' || !Rallavik || typeof Rallavik.Device !== 'function') { post('error', 'Rallavik Voice did not load'); return; }\n"
        + "  post('status', 'rallavik voice ' + (Rallavik.version || 'unknown'));\n"
        + "  post('ready');\n"
        + "});\n"
        + "</script></body></html>";

    /// <summary>
    /// The file name the Rallavik page's script tag requests relative to its own origin, and also
    /// the key HasBundle looks for in BundleResources. The page text spells the name out on its
    /// own, so both have to change together. A resource named Rallavik.Voice.rallavik-voice.js
    /// loses the ResourcePrefix and becomes exactly this key. The match is ordinal, so a resource
    /// stamped as Rallavik.Voice.Rallavik-Voice.js would not count, and HasRallavikBundle would be
    /// false.
    /// </summary>
    public const string BundleFile = "rallavik-voice.js";

    /// <summary>
    /// Prefix of the bundle's embedded resources; the stamp records the
    /// names.
    /// </summary>
    public const string ResourcePrefix = "Rallavik.Voice.";

    /// <summary>True once the build stamped a real bundle into the assembly.</summary>
    public static bool HasRallavikBundle => HasBundle.Value;

    /// <summary>
    /// Computed once, on the first read of HasRallavikBundle, and kept for the life of the process;
    /// the default Lazy mode lets only one thread run the scan. BundleResources keeps names that
    /// start with ResourcePrefix and are longer than it, so a resource named just Rallavik.Voice.
    /// yields no empty key. It then strips the prefix: a resource Rallavik.Voice.vendor.js would be
    /// served as vendor.js. Distinct resource names give distinct keys once the same prefix is cut,
    /// so ToDictionary never meets a duplicate. An assembly with no prefixed resources gives an
    /// empty map and false here.
    /// </summary>
    private static readonly Lazy<bool> HasBundle = new(() =>
        VoicePages.BundleResources(typeof(VoicePages).Assembly)
            .ContainsKey(VoicePages.BundleFile));

    /// <summary>
    /// The bundle resources of an assembly by served relative path, for
    /// the embedded-asset handler: the stamped names,
    /// the vendor chunk keeping its build name.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BundleResources(Assembly assembly) =>
        assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(VoicePages.ResourcePrefix, StringComparison.Ordinal)
                && name.Length > VoicePages.ResourcePrefix.Length)
            .ToDictionary(name => name[VoicePages.ResourcePrefix.Length..],
                name => name, StringComparer.Ordinal);
}

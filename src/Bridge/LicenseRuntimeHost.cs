/*
 * Enforces a per-machine license and demo gate for the panel host. Each command handler builds a
 * LicenseRuntimeInfo from a hardware fingerprint, then reads or writes license and demo data in
 * files, a registry value and a remote activation API. The fingerprint feeds the machine code,
 * every storage name and every seal, so all of them change together when it changes. A signed
 * license is decoded, checked against an embedded RSA key and bound to this machine, then kept as
 * a sealed host state file. Without a valid one, a sealed demo counter allows a fixed number of
 * uses, and EnsureRuntimeAllowed applies that decision before work runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mirevik.Corel.PanelLauncher.Bridge
{
    /// <summary>
    /// Holds only constants and a read-only host list. Every handler recomputes the fingerprint and
    /// paths from scratch, so no cached state survives between calls.
    /// </summary>
    internal static class LicenseRuntimeHost
    {
        private const string ProductName = "MIREVIK ID CUT";
        /// <summary>
        /// ValidatePayloadForMachine compares this exactly with the payload's machineCodeVersion.
        /// Changing it rejects every license issued with the current value.
        /// </summary>
        private const int MachineCodeVersion = 2;
        private const string LicenseScope = "workstation";
        private const string HostApp = "CorelDRAW";
        /// <summary>
        /// Reported to callers through ToWire only; the license check itself looks for HostApp
        /// alone.
        /// </summary>
        private static readonly string[] LicensedHosts = new string[] { "Illustrator", "CorelDRAW" };
        /// <summary>
        /// Used unless the MIREVIK_COREL_BAND_API environment variable is set (see PostBandAsync).
        /// </summary>
        private const string BandApiBase = "https://licensing.example/api";
        /// <summary>
        /// Name of the value written under DemoMarkerSubKey in the current user's registry hive.
        /// </summary>
        private const string RegistryMarkerValue = "v";
        /// <summary>
        /// The four schema strings are compared exactly on read. The readers treat a schema
        /// mismatch as "no file": the host state becomes unlicensed, and the demo file is recreated
        /// with a full count.
        /// </summary>
        private const string SignedLicenseSchema = "MIREVIK-ID-CUT-LICENSE-SIGNED-V2";
        private const string LicenseSchema = "MIREVIK-ID-CUT-LICENSE-V2";
        private const string HostStateSchema = "MIREVIK-COREL-HOST-RUNTIME-V1";
        private const string HostDemoSchema = "MIREVIK-COREL-HOST-DEMO-V1";
        /// <summary>
        /// Remaining and Limit given to a newly created demo file.
        /// </summary>
        private const int DemoLimit = 100;
        /// <summary>
        /// Verifies every license whose payload licenseType is not "Band" (see
        /// VerifySignedPayloadForMachine).
        /// </summary>
        private const string LicensePublicKey = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA0nLXFnxy2JDWMcPwDxwf\nGH7QhsSGDZ5YcpHr4BfFOTYXqKEEptCK2ygGnYwedE2ryVbHcP2D7DpcOfQRYFKX\n2dXBcZc+MnREq1NK0rggiAS+BGOmIy87ZA0HBbehUkHSvIM7TYHi1nawgEEkhcX6\nw67vDTgZvKGkmv8bQWtadfbASjl2f+4LLxoRo3KeHypQk8e3jpQgjx6ObdFtxvBG\n9ne/hMw/TyvAjzwRa+9+cYaLgM+QeEgqXF1xXKZCc9jzr1tG2XqswRh2awhb9IP0\ndXIOqZmp6OogwBFLKwpxcaK6L0f2A6eqfBbJRChrq0E+HplGaVYyfUsLMCLyww32\nwoTO4CPFTDBBpc1REfwV2icvqwt7Z+clSu6EIMNgTT7T4jEMirwETPZHzCu/Tyo3\n0hPbMpvZW3N6+Qgvb/x+LEopUbuoQNnGG+WPkVJ2DQDB6JW9CxFFcpeL7nBOw1yS\nbNTe0mfmHnYmG6/kDiZtv2yWRjqO3uWMzyW3lSJyr/TlAgMBAAE=\n-----END PUBLIC KEY-----";
        /// <summary>
        /// Verifies only payloads whose licenseType is "Band".
        /// </summary>
        private const string BandPublicKey = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAisWZXuVhvnj5SyaA8xky\nojPKogUM3HCuCxjl2HB707XvxQ+1L4EgW+KWyeo5P9re8k6d6aTBZGbIkUm36swQ\n4NFmCOUWd6YutFCqHfxPYRw0wX1xt+/WdryadCZm0gqYshUdrsKejx8AsdwQKmJ4\nkAwMcSkL4WGYsiDOC/+FoeE/W3G7X9wU2zQDFn2PWOB79yFQUH9sVzHUxE0zTCz7\n4N0JUcwDWavynJEjC9UiI8aq303jQ6POJawZp3obnBxAyPDgvTeOwaSoBAYaQw3T\nkCxEPD9Bed3Sw5ZN6Ja4Vs9Nl7PzN1EWZSC9unsrJbJnWVl91g8TQmQoq2q0gqxY\nXwIDAQAB\n-----END PUBLIC KEY-----";

        /// <summary>
        /// Returns the derived machine identity. Building it queries the registry and WMI each time
        /// but writes nothing.
        /// </summary>
        public static Task<object> RuntimeInfo(JToken payload, HostCommandContext ctx)
        {
            return Task.FromResult((object)BuildInfo(payload, ctx).ToWire());
        }

        /// <summary>
        /// Each item carries the raw text of one license path. A file larger than 256 KiB is listed
        /// with error "size" and empty text.
        /// </summary>
        public static Task<object> ReadLicenseState(JToken payload, HostCommandContext ctx)
        {
            LicenseRuntimeInfo info = BuildInfo(payload, ctx);
            return Task.FromResult((object)new
            {
                ok = true,
                info = info.ToWire(),
                items = ReadTextItems(info.LicensePaths, 256 * 1024)
            });
        }

        /// <summary>
        /// The packed text is opaque here and stored unchanged at every license path. The size
        /// limit counts characters, not UTF-8 bytes.
        /// </summary>
        public static Task<object> WriteLicenseState(JToken payload, HostCommandContext ctx)
        {
            string packed = StringField(payload, "packed");
            if (string.IsNullOrWhiteSpace(packed)) throw new InvalidOperationException("LICENSE_STATE_EMPTY");
            if (packed.Length > 256 * 1024) throw new InvalidOperationException("LICENSE_STATE_TOO_LARGE");
            LicenseRuntimeInfo info = BuildInfo(payload, ctx);
            // The requiredCount of 2 means the first two paths must succeed. A failure on the
            // third, in the shared public folder, is swallowed.
            WriteAll(info.LicensePaths, packed, 2);
            return Task.FromResult((object)new { ok = true, paths = info.LicensePaths });
        }

        /// <summary>
        /// The gate text depends only on the fingerprint, so rewriting it on the same machine
        /// produces identical content.
        /// </summary>
        public static Task<object> WriteCorelGate(JToken payload, HostCommandContext ctx)
        {
            LicenseRuntimeInfo info = BuildInfo(payload, ctx);
            string json = "COREL_ACT_V1|" + ShaHex("corel|" + info.Fingerprint);
            WriteAtomic(info.CorelActPath, json);
            return Task.FromResult((object)new { ok = true, path = info.CorelActPath });
        }

        public static Task<object> SealSignedLicense(JToken payload, HostCommandContext ctx)
        {
            LicenseRuntimeInfo info = BuildInfo(payload, ctx);
            // A non-empty signedLicense field wins; licenseText is the fallback.
            string licenseText = StringField(payload, "signedLicense");
            if (string.IsNullOrEmpty(licenseText)) licenseText = StringField(payload, "licenseText");
            // Decoding checks structure and verifying checks the signature and machine. Either one
            // throws a "[LICENSE] code" message that propagates, so nothing is written when a
            // license is rejected.
            JObject signed = DecodeSignedLicense(licenseText);
            JObject data = VerifySignedPayloadForMachine(signed, info);
            JObject meta = new JObject();
            meta["lastCheckAt"] = UtcNow();
            // Band licenses start with checkStatus "active"; other types get an empty status.
            meta["checkStatus"] = StringField(data, "licenseType") == "Band" ? "active" : "";
            WriteHostState(info, signed, data, meta);
            // Rebuilds info from the same payload, so the hardware is queried a second time. The
            // returned task is already complete and is ignored.
            WriteCorelGate(payload, ctx);
            return Task.FromResult((object)new
            {
                ok = true,
                licenseType = (string)data["licenseType"],
                licenseId = (string)data["licenseId"],
                owner = (string)data["owner"],
                email = (string)data["email"]
            });
        }

        /// <summary>
        /// Only reports the gate state and consumes nothing. When no license and no demo file
        /// exist, evaluating the gate still creates the demo file.
        /// </summary>
        public static Task<object> RuntimeGateStatus(JToken payload, HostCommandContext ctx)
        {
            return Task.FromResult((object)EvaluateRuntimeGate(BuildInfo(payload, ctx), false).ToWire());
        }

        /// <summary>
        /// Only the gate file is removed; the sealed host state stays. TryDelete ignores a missing
        /// file.
        /// </summary>
        public static Task<object> RemoveCorelGate(JToken payload, HostCommandContext ctx)
        {
            LicenseRuntimeInfo info = BuildInfo(payload, ctx);
            TryDelete(info.CorelActPath);
            return Task.FromResult((object)new { ok = true, path = info.CorelActPath });
        }

        public static Task<object> ReadDemoState(JToken payload, HostCommandContext ctx)
        {
            LicenseRuntimeInfo info = BuildInfo(payload, ctx);
            // The marker is read from the registry independently of the three demo files. A
            // failure there is reported inside the marker object instead of being thrown.
            return Task.FromResult((object)new
            {
                ok = true,
                info = info.ToWire(),
                items = ReadTextItems(info.DemoPaths, 128 * 1024),
                marker = ReadRegistryMarker(info.DemoMarkerSubKey)
            });
        }

        public static Task<object> WriteDemoState(JToken payload, HostCommandContext ctx)
        {
            string packed = StringField(payload, "packed");
            string marker = StringField(payload, "markerPacked");
            // Both values are required together, so files and registry are always written as a
            // pair.
            if (string.IsNullOrWhiteSpace(packed) || string.IsNullOrWhiteSpace(marker)) throw new InvalidOperationException("DEMO_STATE_EMPTY");
            if (packed.Length > 128 * 1024 || marker.Length > 128 * 1024) throw new InvalidOperationException("DEMO_STATE_TOO_LARGE");
            LicenseRuntimeInfo info = BuildInfo(payload, ctx);
            WriteAll(info.DemoPaths, packed, 2);
            // Written after the files. If a required file write throws, the registry marker keeps
            // its old value.
            WriteRegistryMarker(info.DemoMarkerSubKey, marker);
            return Task.FromResult((object)new { ok = true, paths = info.DemoPaths });
        }

        /// <summary>
        /// Posts the payload, or its inner body object, to /activate with a 15 second timeout. The
        /// signed license the server returns is then stored locally through the same steps as
        /// SealSignedLicense.
        /// </summary>
        public static async Task<object> ActivateBand(JToken payload, HostCommandContext ctx)
        {
            object response = await PostBandAsync("/activate", payload, 15000).ConfigureAwait(false);
            JObject obj = JObject.FromObject(response);
            // The server reported success but sent nothing to verify. This is turned into error
            // "signed" instead of passing the bare success through.
            if ((bool?)obj["ok"] == true && obj["signedLicense"] == null)
            {
                return new
                {
                    ok = false,
                    error = "signed",
                    reason = "Band activation server did not return signed license state.",
                    licenseSynced = true,
                    licenseId = (string)obj["licenseId"]
                };
            }
            if ((bool?)obj["ok"] == true)
            {
                try
                {
                    // Mirrors SealSignedLicense, except that checkStatus is always "active" and
                    // the gate text is written inline instead of through WriteCorelGate.
                    LicenseRuntimeInfo info = BuildInfo(payload, ctx);
                    JObject signed = DecodeSignedLicense((string)obj["signedLicense"]);
                    JObject data = VerifySignedPayloadForMachine(signed, info);
                    JObject meta = new JObject();
                    meta["lastCheckAt"] = UtcNow();
                    meta["checkStatus"] = "active";
                    WriteHostState(info, signed, data, meta);
                    WriteAtomic(info.CorelActPath, "COREL_ACT_V1|" + ShaHex("corel|" + info.Fingerprint));
                }
                catch (Exception ex)
                {
                    // Any decode, verify or write failure becomes error "host_sync".
                    // LicenseErrorCode supplies a short code, and the signed license text is
                    // echoed back unchanged.
                    return new
                    {
                        ok = false,
                        error = "host_sync",
                        code = LicenseErrorCode(ex),
                        reason = ex.Message,
                        licenseSynced = true,
                        licenseId = (string)obj["licenseId"],
                        signedLicense = (string)obj["signedLicense"]
                    };
                }
            }
            // Server failures, HTTP error bodies and network errors reach the caller unchanged,
            // and local state is not touched.
            return response;
        }

        public static async Task<object> CheckBand(JToken payload, HostCommandContext ctx)
        {
            // Uses a 5 second timeout, shorter than activation, and passes the server response
            // through in every case.
            object response = await PostBandAsync("/check", payload, 5000).ConfigureAwait(false);
            JObject obj = JObject.FromObject(response);
            string error = StringField(obj, "error");
            // These server error codes block the license even when ok is false. Others, such as
            // "network" or "bad_response", leave local state alone.
            bool strictDeactivation = error == "license" || error == "license_revoked" || error == "deactivated" || error == "not_found";
            // Because && binds tighter than ||, this reads as (ok and status "deactivated") or
            // strictDeactivation. Example: {ok:true,status:"deactivated"} blocks with reason
            // "deactivated" unless the server sends a reason; {ok:false,error:"not_found"} blocks
            // with reason "not_found".
            if ((bool?)obj["ok"] == true && StringField(obj, "status") == "deactivated" || strictDeactivation)
            {
                LicenseRuntimeInfo info = BuildInfo(payload, ctx);
                string reason = StringField(obj, "reason");
                if (string.IsNullOrEmpty(reason)) reason = string.IsNullOrEmpty(error) ? "deactivated" : error;
                // Only a valid Band host state is rewritten as blocked. The gate file is deleted
                // either way.
                MarkHostBandBlocked(info, reason, StringField(obj, "checkedAt"));
                TryDelete(info.CorelActPath);
            }
            return response;
        }

        public static Task<object> SaveLicenseRequest(JToken payload, HostCommandContext ctx)
        {
            // SafeFilePart already substitutes the default name for an empty result. The file goes
            // to the desktop, then Documents, then the user home.
            string file = SafeFilePart(StringField(payload, "fileName"));
            string content = StringField(payload, "content");
            if (string.IsNullOrWhiteSpace(file)) file = "MIREVIK_license_request.txt";
            string path = Path.Combine(DefaultDocumentDir(), file);
            // A missing content field writes an empty file rather than failing.
            WriteAtomic(path, content ?? string.Empty);
            return Task.FromResult((object)new { ok = true, path = path });
        }

        private static async Task<object> PostBandAsync(string apiPath, JToken payload, int timeoutMs)
        {
            try
            {
                // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                JObject body = payload as JObject;
                // A payload shaped {body:{...}} sends only the inner object. Any other object is
                // sent whole, and a non-object payload sends {}.
                JObject inner = body != null ? body["body"] as JObject : null;
                if (inner != null) body = inner;
                if (body == null) body = new JObject();
                // MIREVIK_COREL_BAND_API, when set, points the calls at another Band server.
                string bandApi = Environment.GetEnvironmentVariable("MIREVIK_COREL_BAND_API");
                string url = (string.IsNullOrEmpty(bandApi) ? BandApiBase : bandApi) + apiPath;
                string json = body.ToString(Formatting.None);
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                // Set from the byte array, not the string, because UTF-8 can use several bytes per
                // character.
                request.ContentLength = bytes.Length;
                using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                }
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ReadJsonResponse(response);
                }
            }
            catch (WebException ex)
            {
                // A WebException that carries a response is an HTTP error status. Its JSON body is
                // parsed like a success, so callers still see the server's error field plus
                // httpStatus.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    return ReadJsonResponse(response);
                }
                // Timeouts, name resolution and connection failures have no response and are
                // reported as error "network" instead of being thrown.
                return new { ok = false, error = "network", reason = ex.Message };
            }
            catch (Exception ex)
            {
                // Any other failure before a response, such as a bad URL from the environment
                // variable, is also reported as "network".
                return new { ok = false, error = "network", reason = ex.Message };
            }
        }

        /// <summary>
        /// The gate entry point for commands. It throws "[LICENSE] " + reason when use is not
        /// allowed, for example "[LICENSE] demo_exhausted". The empty payload leaves the panel
        /// build blank.
        /// </summary>
        public static void EnsureRuntimeAllowed(HostCommandContext ctx, string action, bool consumeDemo)
        {
            LicenseRuntimeInfo info = BuildInfo(new JObject(), ctx);
            RuntimeDecision decision = EvaluateRuntimeGate(info, false);
            if (!decision.Allowed) throw new InvalidOperationException("[LICENSE] " + decision.Reason);
            // Only demo mode spends a use; licensed runs never touch the counter. ConsumeHostDemo
            // rereads the file and checks it again itself.
            if (consumeDemo && decision.Mode == "demo") ConsumeHostDemo(info);
        }

        private static RuntimeDecision EvaluateRuntimeGate(LicenseRuntimeInfo info, bool consumeDemo)
        {
            // A valid license always takes precedence. The demo is consulted only when no sealed,
            // verified host state exists.
            HostState state = ReadValidHostState(info);
            if (state != null)
            {
                if (StringField(state.Payload, "licenseType") == "Band")
                {
                    // A Band license blocked by a server check stays blocked even if demo uses
                    // remain. The reason comes from meta, falling back to "deactivated".
                    if (state.Meta != null && (bool?)state.Meta["blocked"] == true) return RuntimeDecision.Blocked("licensed", StringField(state.Meta, "reason") ?? "deactivated", state, ReadHostDemo(info));
                }
                // Solo and NFR licenses are never blocked here. ReadHostDemo is used, not
                // ReadOrCreateHostDemo, so a licensed machine gets no demo file created.
                return RuntimeDecision.AllowedLicense(state, ReadHostDemo(info));
            }
            // Creates and saves a full demo file when none exists or its schema differs.
            HostDemoState demo = ReadOrCreateHostDemo(info);
            // A demo file with a broken seal or an unreadable body comes back blocked and is
            // refused with reason "demo".
            if (demo == null || demo.Blocked) return RuntimeDecision.Blocked("demo", "demo", null, demo);
            // Example: remaining 0 with no block gives reason "demo_exhausted"; remaining 1 is
            // allowed.
            if (demo.Remaining <= 0) return RuntimeDecision.Blocked("demo", "demo_exhausted", null, demo);
            return RuntimeDecision.AllowedDemo(demo);
        }

        /// <summary>
        /// Returns null for a missing file or on any failed check or thrown exception. Callers then
        /// fall back to demo mode instead of seeing an error.
        /// </summary>
        private static HostState ReadValidHostState(LicenseRuntimeInfo info)
        {
            try
            {
                if (!File.Exists(info.HostStatePath)) return null;
                JObject root = ParseJsonObjectNoDates(File.ReadAllText(info.HostStatePath, Encoding.UTF8));
                if ((string)root["schema"] != HostStateSchema) return null;
                // The seal is recomputed from the parsed file. Editing any sealed field, or any
                // change of fingerprint, makes it differ. The hex comparison ignores case.
                if (!string.Equals(HostStateSeal(info, root), (string)root["seal"], StringComparison.OrdinalIgnoreCase)) return null;
                JObject signed = root["signed"] as JObject;
                // The signature and machine binding are checked again on every read, not only when
                // saving. A throw here lands in the catch and yields null.
                JObject data = VerifySignedPayloadForMachine(signed, info);
                JObject signedPayload = root["payload"] as JObject;
                // The unsigned copy stored beside the signed block must structurally equal the
                // verified payload, or the state is rejected.
                if (!JToken.DeepEquals(data, signedPayload)) return null;
                return new HostState { State = root, Signed = signed, Payload = data, Meta = root["meta"] as JObject ?? new JObject() };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the whole file. createdAt and updatedAt are both reset to now on every write,
        /// including the rewrite that marks a license blocked.
        /// </summary>
        private static void WriteHostState(LicenseRuntimeInfo info, JObject signed, JObject payload, JObject meta)
        {
            JObject state = new JObject();
            state["schema"] = HostStateSchema;
            state["v"] = 1;
            state["createdAt"] = UtcNow();
            state["updatedAt"] = UtcNow();
            state["fingerprintHash"] = ShaHex("state|" + info.Fingerprint);
            // Clones give the state its own copies of the signed block and payload, so later
            // changes to the caller's objects don't alter what gets sealed.
            state["signed"] = ((JToken)signed).DeepClone();
            state["payload"] = ((JToken)payload).DeepClone();
            state["meta"] = meta ?? new JObject();
            // Must run after every sealed field is set. The seal field itself is not part of the
            // hashed subset.
            state["seal"] = HostStateSeal(info, state);
            WriteAtomic(info.HostStatePath, state.ToString(Formatting.None));
        }

        /// <summary>
        /// Does nothing when there is no valid state or the license is not Band. Otherwise it keeps
        /// the signed block and payload, changes only meta, and reseals.
        /// </summary>
        private static void MarkHostBandBlocked(LicenseRuntimeInfo info, string reason, string checkedAt)
        {
            HostState current = ReadValidHostState(info);
            if (current == null) return;
            if (StringField(current.Payload, "licenseType") != "Band") return;
            JObject meta = current.Meta ?? new JObject();
            // The server's checkedAt string is stored verbatim when present; otherwise the current
            // UTC time is used.
            meta["lastCheckAt"] = string.IsNullOrEmpty(checkedAt) ? UtcNow() : checkedAt;
            meta["checkStatus"] = "deactivated";
            meta["blocked"] = true;
            meta["error"] = "deactivated";
            meta["reason"] = string.IsNullOrEmpty(reason) ? "deactivated" : reason;
            WriteHostState(info, current.Signed, current.Payload, meta);
        }

        /// <summary>
        /// Hashes a fixed list of fields in a fixed order as SHA-256 hex of "corel-host-state|" +
        /// fingerprint + "|" + compact JSON. A field added to the state but not listed here is
        /// unsealed, and reordering the list invalidates every existing file.
        /// </summary>
        private static string HostStateSeal(LicenseRuntimeInfo info, JObject state)
        {
            JObject subset = new JObject();
            subset["schema"] = state["schema"];
            subset["v"] = state["v"];
            subset["createdAt"] = state["createdAt"];
            subset["updatedAt"] = state["updatedAt"];
            subset["fingerprintHash"] = state["fingerprintHash"];
            subset["signed"] = state["signed"];
            subset["payload"] = state["payload"];
            subset["meta"] = state["meta"];
            return ShaHex("corel-host-state|" + info.Fingerprint + "|" + subset.ToString(Formatting.None));
        }

        /// <summary>
        /// Turns license text into the outer signed object and checks its structure only; the
        /// signature itself is checked later by VerifySignedPayloadForMachine. Invalid Base64
        /// throws a FormatException, which LicenseErrorCode maps to "format".
        /// </summary>
        private static JObject DecodeSignedLicense(string text)
        {
            string key = ExtractLicenseKey(text);
            if (string.IsNullOrEmpty(key)) throw new InvalidOperationException("[LICENSE] empty");
            byte[] raw = Convert.FromBase64String(key);
            JObject root = ParseJsonObjectNoDates(Encoding.UTF8.GetString(raw));
            if ((string)root["schema"] != SignedLicenseSchema) throw new InvalidOperationException("[LICENSE] schema");
            // Only this one algorithm label is accepted, matching the PKCS#1 v1.5 SHA-256 check in
            // VerifyRsaSignature.
            if ((string)root["signatureAlgorithm"] != "RSA-SHA256-PKCS1") throw new InvalidOperationException("[LICENSE] algorithm");
            JObject payload = root["payload"] as JObject;
            if (payload == null || (string)payload["schema"] != LicenseSchema) throw new InvalidOperationException("[LICENSE] schema");
            if (string.IsNullOrWhiteSpace((string)root["signature"])) throw new InvalidOperationException("[LICENSE] signature");
            return root;
        }

        /// <summary>
        /// Returns the verified payload or throws with a "[LICENSE]" code. Callers rely on this
        /// single method for both the signature check and the machine binding.
        /// </summary>
        private static JObject VerifySignedPayloadForMachine(JObject signed, LicenseRuntimeInfo info)
        {
            if (signed == null) throw new InvalidOperationException("[LICENSE] empty");
            JObject payload = signed["payload"] as JObject;
            if (payload == null) throw new InvalidOperationException("[LICENSE] schema");
            // The key is picked from the payload's own licenseType. A Band payload must therefore
            // carry a valid signature from the Band key, and any other type from the license key.
            string publicKey = StringField(payload, "licenseType") == "Band" ? BandPublicKey : LicensePublicKey;
            // The signed bytes are Json.NET's compact serialization of the parsed payload.
            // Whitespace in the received text doesn't matter, but property order and value
            // formatting do.
            if (!VerifyRsaSignature(publicKey, payload.ToString(Formatting.None), (string)signed["signature"])) throw new InvalidOperationException("[LICENSE] signature");
            ValidatePayloadForMachine(payload, info);
            return payload;
        }

        /// <summary>
        /// Each check throws a different code after "[LICENSE]", which LicenseErrorCode extracts
        /// for callers.
        /// </summary>
        private static void ValidatePayloadForMachine(JObject payload, LicenseRuntimeInfo info)
        {
            if ((string)payload["schema"] != LicenseSchema) throw new InvalidOperationException("[LICENSE] schema");
            if ((string)payload["product"] != ProductName) throw new InvalidOperationException("[LICENSE] product");
            // A missing machineCodeVersion casts to null and never equals the constant, so it is
            // rejected.
            if ((int?)payload["machineCodeVersion"] != MachineCodeVersion) throw new InvalidOperationException("[LICENSE] machine_version");
            if (!string.Equals((string)payload["licenseScope"], LicenseScope, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("[LICENSE] scope");
            if (!LicensedHostsContainsCorel(payload["licensedHosts"])) throw new InvalidOperationException("[LICENSE] host");
            // NormalizeMachine drops dashes and case on both sides, so "ABCD-EF01-..." and
            // "abcdef01..." compare equal.
            if (!string.Equals(NormalizeMachine((string)payload["machineCode"]), NormalizeMachine(info.MachineCode), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("[LICENSE] machine");
            string type = (string)payload["licenseType"] ?? "";
            if (type != "Solo" && type != "NFR" && type != "Band") throw new InvalidOperationException("[LICENSE] license_type");
        }

        /// <summary>
        /// licensedHosts may be a JSON array or a string separated by commas or semicolons.
        /// Example: "X, " + HostApp + ";Y" matches after trimming. A missing field converts to ""
        /// and never matches.
        /// </summary>
        private static bool LicensedHostsContainsCorel(JToken hosts)
        {
            JArray array = hosts as JArray;
            if (array != null)
            {
                foreach (JToken token in array) if (string.Equals((string)token, HostApp, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else
            {
                string[] parts = (Convert.ToString(hosts, CultureInfo.InvariantCulture) ?? "").Split(new char[] { ',', ';' });
                foreach (string part in parts) if (string.Equals(part.Trim(), HostApp, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Both Base64 decoding and key parsing can throw, and the exceptions propagate.
        /// RSACryptoServiceProvider.VerifyData with the SHA-256 OID checks a PKCS#1 v1.5 signature.
        /// </summary>
        private static bool VerifyRsaSignature(string pem, string payloadJson, string signatureBase64)
        {
            byte[] signature = Convert.FromBase64String(signatureBase64 ?? "");
            byte[] payload = Encoding.UTF8.GetBytes(payloadJson ?? "");
            using (RSACryptoServiceProvider rsa = CreateRsaFromPem(pem))
            {
                return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }

        /// <summary>
        /// Maps exceptions to short codes. "[LICENSE] machine" gives "machine" and a bare
        /// "[LICENSE]" gives "host_sync". Messages mentioning base-64 give "format", messages
        /// mentioning ASN.1 or RSA give "signature", and anything else gives "host_sync".
        /// </summary>
        private static string LicenseErrorCode(Exception ex)
        {
            string message = (ex == null ? "" : ex.Message) ?? "";
            int idx = message.IndexOf("[LICENSE]", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                string code = message.Substring(idx + "[LICENSE]".Length).Trim();
                return string.IsNullOrEmpty(code) ? "host_sync" : code;
            }
            if (message.IndexOf("base-64", StringComparison.OrdinalIgnoreCase) >= 0) return "format";
            if (message.IndexOf("ASN.1", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("RSA", StringComparison.OrdinalIgnoreCase) >= 0) return "signature";
            return "host_sync";
        }

        /// <summary>
        /// When armor markers are present, only the text between them is used; otherwise the whole
        /// input is. All whitespace is then removed, so line-wrapped Base64 decodes as one string.
        /// </summary>
        private static string ExtractLicenseKey(string text)
        {
            string source = (text ?? "").Trim();
            if (string.IsNullOrEmpty(source)) return "";
            Match m = Regex.Match(source, "-----BEGIN MIREVIK LICENSE-----([\\s\\S]*?)-----END MIREVIK LICENSE-----", RegexOptions.IgnoreCase);
            return Regex.Replace(m.Success ? m.Groups[1].Value : source, "\\s+", "");
        }

        private static HostDemoState ReadOrCreateHostDemo(LicenseRuntimeInfo info)
        {
            HostDemoState demo = ReadHostDemo(info);
            if (demo != null) return demo;
            // Line is the first 32 hex characters of a hash that includes the creation time, so
            // each newly created demo file gets a different value. The file is saved right away; a
            // failed write throws to the caller.
            demo = new HostDemoState { Remaining = DemoLimit, Limit = DemoLimit, CreatedAt = UtcNow(), UpdatedAt = UtcNow(), GenerationCount = 0, Line = ShaHex("demo-line|" + info.Fingerprint + "|" + UtcNow()).Substring(0, 32), Fingerprint = info.Fingerprint, Blocked = false, Issue = "" };
            WriteHostDemo(info, demo);
            return demo;
        }

        /// <summary>
        /// Returns null when the file is missing or the schema differs. A seal mismatch returns a
        /// blocked state with issue "seal", and any read or parse failure a blocked state with
        /// issue "read", both with zero uses left.
        /// </summary>
        private static HostDemoState ReadHostDemo(LicenseRuntimeInfo info)
        {
            try
            {
                if (!File.Exists(info.HostDemoPath)) return null;
                JObject root = ParseJsonObjectNoDates(File.ReadAllText(info.HostDemoPath, Encoding.UTF8));
                if ((string)root["schema"] != HostDemoSchema) return null;
                if (!string.Equals(HostDemoSeal(info, root), (string)root["seal"], StringComparison.OrdinalIgnoreCase)) return new HostDemoState { Remaining = 0, Limit = DemoLimit, Blocked = true, Issue = "seal" };
                // Missing fields fall back to defaults. A sealed file without remaining therefore
                // reads as exhausted rather than full.
                return new HostDemoState { Remaining = (int?)root["remaining"] ?? 0, Limit = (int?)root["limit"] ?? DemoLimit, CreatedAt = (string)root["createdAt"] ?? "", UpdatedAt = (string)root["updatedAt"] ?? "", GenerationCount = (int?)root["generationCount"] ?? 0, Line = (string)root["line"] ?? "", Fingerprint = (string)root["fingerprint"] ?? "", Blocked = (bool?)root["blocked"] ?? false, Issue = (string)root["issue"] ?? "" };
            }
            catch
            {
                return new HostDemoState { Remaining = 0, Limit = DemoLimit, Blocked = true, Issue = "read" };
            }
        }

        /// <summary>
        /// Example: remaining 100 and count 0 become 99 and 1, then the file is resealed. A blocked
        /// or empty counter throws "[LICENSE] demo_exhausted" and writes nothing.
        /// </summary>
        private static void ConsumeHostDemo(LicenseRuntimeInfo info)
        {
            HostDemoState demo = ReadOrCreateHostDemo(info);
            if (demo == null || demo.Blocked || demo.Remaining <= 0) throw new InvalidOperationException("[LICENSE] demo_exhausted");
            demo.Remaining -= 1;
            demo.GenerationCount += 1;
            demo.UpdatedAt = UtcNow();
            WriteHostDemo(info, demo);
        }

        private static void WriteHostDemo(LicenseRuntimeInfo info, HostDemoState demo)
        {
            JObject root = new JObject();
            root["schema"] = HostDemoSchema;
            root["v"] = 1;
            root["remaining"] = demo.Remaining;
            root["limit"] = demo.Limit;
            root["createdAt"] = demo.CreatedAt;
            root["updatedAt"] = demo.UpdatedAt;
            root["generationCount"] = demo.GenerationCount;
            root["line"] = demo.Line;
            root["fingerprint"] = demo.Fingerprint;
            root["blocked"] = demo.Blocked;
            root["issue"] = demo.Issue ?? "";
            // The seal is computed over the fields above, so it must be set last. Any later change
            // to root would not be covered.
            root["seal"] = HostDemoSeal(info, root);
            WriteAtomic(info.HostDemoPath, root.ToString(Formatting.None));
        }

        /// <summary>
        /// Same scheme as HostStateSeal, with its own prefix and field list. Fields are listed
        /// explicitly so the stored seal field is never hashed.
        /// </summary>
        private static string HostDemoSeal(LicenseRuntimeInfo info, JObject demo)
        {
            JObject clone = new JObject();
            clone["schema"] = demo["schema"];
            clone["v"] = demo["v"];
            clone["remaining"] = demo["remaining"];
            clone["limit"] = demo["limit"];
            clone["createdAt"] = demo["createdAt"];
            clone["updatedAt"] = demo["updatedAt"];
            clone["generationCount"] = demo["generationCount"];
            clone["line"] = demo["line"];
            clone["fingerprint"] = demo["fingerprint"];
            clone["blocked"] = demo["blocked"];
            clone["issue"] = demo["issue"];
            return ShaHex("corel-host-demo|" + info.Fingerprint + "|" + clone.ToString(Formatting.None));
        }

        /// <summary>
        /// Always returns a JObject tagged with httpStatus. An empty body gives only the status. A
        /// body that isn't a JSON object gives ok false with error "bad_response".
        /// </summary>
        private static object ReadJsonResponse(HttpWebResponse response)
        {
            int status = (int)response.StatusCode;
            string text;
            // The response is disposed here as well as by the caller's using block; disposing
            // twice is harmless.
            using (response)
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            JObject obj;
            try
            {
                obj = string.IsNullOrWhiteSpace(text) ? new JObject() : ParseJsonObjectNoDates(text);
            }
            catch
            {
                obj = new JObject();
                obj["ok"] = false;
                obj["error"] = "bad_response";
            }
            obj["httpStatus"] = status;
            return obj;
        }

        /// <summary>
        /// DateParseHandling.None keeps ISO timestamps as strings. Re-serializing the parsed tree
        /// then reproduces the same text, which the seal and signature checks depend on.
        /// JObject.Load throws when the top-level value is not an object.
        /// </summary>
        private static JObject ParseJsonObjectNoDates(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json ?? "")))
            {
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }

        private static LicenseRuntimeInfo BuildInfo(JToken payload, HostCommandContext ctx)
        {
            // Only panelBuild is read from the payload. Everything else comes from the machine,
            // the environment and the host context.
            string panel = StringField(payload, "panelBuild");
            string fp = MachineFingerprint();
            // The first 32 hex characters, upper-cased and grouped by four, give eight groups such
            // as "ABCD-EF01-...". This is the code a signed payload's machineCode must match after
            // NormalizeMachine.
            string machineCode = GroupCode(ShaHex("license-request|" + fp).Substring(0, 32).ToUpperInvariant());
            string hostVersion = "";
            try
            {
                // The host version is informational. Any failure from the host bridge leaves it
                // empty instead of failing the command.
                HostInfo hi = ctx != null && ctx.HostBridge != null ? ctx.HostBridge.GetHostInfo() : null;
                hostVersion = hi != null ? (hi.Version ?? "") : "";
            }
            catch { hostVersion = ""; }
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The shared folder comes from the PUBLIC environment variable, with a fixed fallback
            // path when that variable is absent.
            string commonAppData = Environment.GetEnvironmentVariable("PUBLIC") ?? "C:\\Users\\Public";
            if (string.IsNullOrEmpty(appData)) appData = Path.Combine(UserHome(), "AppData", "Roaming");
            if (string.IsNullOrEmpty(localAppData)) localAppData = Path.Combine(UserHome(), "AppData", "Local");
            // Each storage name hashes the fingerprint with a different prefix and keeps 12 hex
            // characters. The names are stable on one machine but unrelated to each other.
            string licenseA = ShaHex("la|" + fp).Substring(0, 12);
            string licenseB = ShaHex("lb|" + fp).Substring(0, 12);
            string licenseC = ShaHex("lc|" + fp).Substring(0, 12);
            string demoA = ShaHex("a|" + fp).Substring(0, 12);
            string demoB = ShaHex("b|" + fp).Substring(0, 12);
            string demoC = ShaHex("p|" + fp).Substring(0, 12);
            string demoMarker = ShaHex("c|" + fp).Substring(0, 12);
            string hostStateName = ShaHex("corel-host-state|" + fp).Substring(0, 12);
            string hostDemoName = ShaHex("corel-host-demo|" + fp).Substring(0, 12);
            string computer = CleanName(Environment.GetEnvironmentVariable("COMPUTERNAME"));
            string userName = CleanName(Environment.GetEnvironmentVariable("USERNAME"));
            // The gate path is built from the cleaned computer and user names, not from the
            // fingerprint. Example: "DESK-01" and "Ann B" give "dc_desk01_annb".
            string corelAct = Path.Combine(appData, "Common", "RuntimeCache", "dc_" + computer + "_" + userName, "corel_act.ok");

            LicenseRuntimeInfo info = new LicenseRuntimeInfo();
            info.Fingerprint = fp;
            info.Product = ProductName;
            info.PanelBuild = panel ?? "";
            info.MachineCodeVersion = MachineCodeVersion;
            info.MachineCode = machineCode;
            info.LicenseScope = LicenseScope;
            info.LicensedHosts = LicensedHosts;
            info.HostApp = HostApp;
            info.HostVersion = hostVersion;
            info.Os = (Environment.OSVersion != null ? Environment.OSVersion.ToString() : "") + " " + (Environment.Is64BitOperatingSystem ? "x64" : "x86");
            info.LicensePaths = new string[] {
                Path.Combine(appData, "Common", "RuntimeCache", licenseA, "p.dat"),
                Path.Combine(localAppData, "Common", "StorageCache", licenseB, "q.dat"),
                Path.Combine(commonAppData, "Common", "SharedCache", licenseC, "r.dat")
            };
            info.DemoPaths = new string[] {
                Path.Combine(appData, "Common", "RuntimeCache", demoA, "s.dat"),
                Path.Combine(localAppData, "Common", "StorageCache", demoB, "m.dat"),
                Path.Combine(commonAppData, "Common", "SharedCache", demoC, "t.dat")
            };
            // Relative to HKEY_CURRENT_USER (see ReadRegistryMarker and WriteRegistryMarker); the
            // last segment is the fingerprint-derived name.
            info.DemoMarkerSubKey = "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\Cache\\" + demoMarker;
            info.CorelActPath = corelAct;
            // Both sealed state files live under the local, non-roaming application data folder,
            // each in a folder named from the fingerprint.
            info.HostStatePath = Path.Combine(localAppData, "Mirevik", "CorelPanel", "Runtime", hostStateName, "license_state.json");
            info.HostDemoPath = Path.Combine(localAppData, "Mirevik", "CorelPanel", "Runtime", hostDemoName, "demo_state.json");
            return info;
        }

        /// <summary>
        /// Prefers the "v2" form, built from any non-placeholder MachineGuid, processor ID and
        /// board serial, in that order. Only when all three are missing does it hash environment
        /// values under "v1". Losing or gaining one identifier changes the fingerprint.
        /// </summary>
        private static string MachineFingerprint()
        {
            List<string> parts = new List<string>();
            AddClean(parts, ReadMachineGuid());
            HardwareIds hardware = ReadWmiHardwareIds();
            AddClean(parts, hardware.ProcessorId);
            AddClean(parts, hardware.BoardSerial);
            if (parts.Count > 0) return ShaHex("v2|" + string.Join("|", parts.ToArray()));
            return ShaHex("v1|" + string.Join("|", new string[] { Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "", Environment.GetEnvironmentVariable("USERNAME") ?? "", Environment.GetEnvironmentVariable("USERDOMAIN") ?? "", Environment.GetEnvironmentVariable("USERPROFILE") ?? "", Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "", Environment.MachineName, UserHome() }));
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit registry view makes 32-bit and 64-bit processes read the same
                // MachineGuid.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    return CleanMachinePart(key == null ? "" : key.GetValue("MachineGuid") as string);
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Either field stays null when WMI returns no instances; AddClean treats null as missing.
        /// </summary>
        private sealed class HardwareIds { public string ProcessorId; public string BoardSerial; }

        private static HardwareIds ReadWmiHardwareIds()
        {
            HardwareIds ids = new HardwareIds();
            try
            {
                // Only the first instance is used. A WMI failure is swallowed and leaves the value
                // empty.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                using (ManagementObjectCollection collection = searcher.Get())
                    foreach (ManagementObject item in collection) { ids.ProcessorId = CleanMachinePart(Convert.ToString(item["ProcessorId"], CultureInfo.InvariantCulture)); break; }
            }
            catch { ids.ProcessorId = ""; }
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                using (ManagementObjectCollection collection = searcher.Get())
                    foreach (ManagementObject item in collection) { ids.BoardSerial = CleanMachinePart(Convert.ToString(item["SerialNumber"], CultureInfo.InvariantCulture)); break; }
            }
            catch { ids.BoardSerial = ""; }
            return ids;
        }

        /// <summary>
        /// Adds a value only when it survives CleanMachinePart, so placeholders never enter the
        /// fingerprint.
        /// </summary>
        private static void AddClean(List<string> parts, string value) { string clean = CleanMachinePart(value); if (!string.IsNullOrEmpty(clean)) parts.Add(clean); }

        private static string CleanMachinePart(string value) { string text = (value ?? "").Trim(); return IsPlaceholder(text) ? "" : text; }

        /// <summary>
        /// Filters firmware filler values after trimming and lowercasing. Examples: "To Be Filled
        /// By O.E.M.", "0000" and the all-zero GUID count as placeholders; "ABC123" does not.
        /// </summary>
        private static bool IsPlaceholder(string value)
        {
            string text = (value ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(text)) return true;
            switch (text)
            {
                case "none": case "not specified": case "serial number": case "unknown": case "default string": case "system serial number": case "n/a": case "na": return true;
                default: break;
            }
            if (text.StartsWith("to be filled by o", StringComparison.Ordinal)) return true;
            if (Regex.IsMatch(text, "^0+$")) return true;
            if (Regex.IsMatch(text, "^0{8}-0{4}-0{4}-0{4}-0{12}$")) return true;
            return false;
        }

        /// <summary>
        /// Never throws per path. A missing file gives exists false, and a read failure is reported
        /// in error with empty text.
        /// </summary>
        private static object[] ReadTextItems(IEnumerable<string> paths, int maxBytes)
        {
            List<object> items = new List<object>();
            foreach (string path in paths)
            {
                bool exists = false; string data = ""; string err = "";
                // The size limit compares the file's byte length, while the write handlers limit
                // characters.
                try { exists = File.Exists(path); if (exists) { FileInfo fi = new FileInfo(path); if (fi.Length > maxBytes) err = "size"; else data = File.ReadAllText(path, Encoding.UTF8); } }
                catch (Exception ex) { err = ex.Message; }
                items.Add(new { path = path, exists = exists, text = data, error = err });
            }
            return items.ToArray();
        }

        private static object ReadRegistryMarker(string subKey)
        {
            // A missing key or value reads as exists false with an empty packed value. Exceptions
            // are returned in error, not thrown.
            try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey)) { string value = key == null ? "" : Convert.ToString(key.GetValue(RegistryMarkerValue), CultureInfo.InvariantCulture); return new { exists = !string.IsNullOrEmpty(value), packed = value ?? "" }; } }
            catch (Exception ex) { return new { exists = false, packed = "", error = ex.Message }; }
        }

        private static void WriteRegistryMarker(string subKey, string packed)
        {
            // CreateSubKey opens the key or creates it. A null result is turned into an explicit
            // error.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey)) { if (key == null) throw new InvalidOperationException("DEMO_MARKER_WRITE"); key.SetValue(RegistryMarkerValue, packed, RegistryValueKind.String); }
        }

        /// <summary>
        /// Writes every path. A failure among the first requiredCount paths is rethrown at once;
        /// later failures are swallowed once those have succeeded.
        /// </summary>
        private static void WriteAll(string[] paths, string content, int requiredCount)
        {
            int ok = 0; Exception first = null;
            for (int i = 0; i < paths.Length; i++) { try { WriteAtomic(paths[i], content); ok++; } catch (Exception ex) { if (first == null) first = ex; if (i < requiredCount) throw; } }
            if (ok < requiredCount && first != null) throw first;
        }

        /// <summary>
        /// Writes to a per-process temporary file beside the target, then swaps it in. File.Move
        /// does not overwrite, so the old file is deleted first. The temporary file is removed if
        /// the swap fails.
        /// </summary>
        private static void WriteAtomic(string fileName, string content)
        {
            string dir = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string tmp = Path.Combine(dir ?? ".", "." + Path.GetFileName(fileName) + "." + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + ".tmp");
            // The UTF-8 encoding is created without a byte order mark, so the files hold only the
            // JSON or packed text.
            File.WriteAllText(tmp, content ?? "", new UTF8Encoding(false));
            try { if (File.Exists(fileName)) File.Delete(fileName); File.Move(tmp, fileName); }
            catch { TryDelete(tmp); throw; }
        }

        /// <summary>
        /// Swallows every error, so a locked or missing file leaves no trace to the caller.
        /// </summary>
        private static void TryDelete(string fileName) { try { if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName)) File.Delete(fileName); } catch { } }

        /// <summary>
        /// Returns "" when the token is not an object, the field is missing or its value is null,
        /// so callers can test with IsNullOrEmpty alone.
        /// </summary>
        private static string StringField(JToken payload, string name) { JObject obj = payload as JObject; return obj != null && obj[name] != null ? ((string)obj[name] ?? "") : ""; }

        /// <summary>
        /// Produces 64 lowercase hex characters; null hashes as "".
        /// </summary>
        private static string ShaHex(string value) { using (SHA256 sha = SHA256.Create()) { byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")); StringBuilder sb = new StringBuilder(b.Length * 2); foreach (byte item in b) sb.Append(item.ToString("x2", CultureInfo.InvariantCulture)); return sb.ToString(); } }
        /// <summary>
        /// Inserts a dash before every fourth character after the first. Example: "ABCDEFGH"
        /// becomes "ABCD-EFGH".
        /// </summary>
        private static string GroupCode(string value) { string text = value ?? ""; StringBuilder sb = new StringBuilder(text.Length + text.Length / 4); for (int i = 0; i < text.Length; i++) { if (i > 0 && i % 4 == 0) sb.Append('-'); sb.Append(text[i]); } return sb.ToString(); }
        /// <summary>
        /// Upper-cases and keeps only A–Z and 0–9. Example: "ab-12 c" becomes "AB12C".
        /// </summary>
        private static string NormalizeMachine(string value) { string text = value ?? ""; StringBuilder sb = new StringBuilder(text.Length); string up = text.ToUpperInvariant(); for (int i = 0; i < up.Length; i++) { char ch = up[i]; if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) sb.Append(ch); } return sb.ToString(); }
        /// <summary>
        /// Round-trip ISO 8601 format with a trailing Z, stored as a plain string in every state
        /// file.
        /// </summary>
        private static string UtcNow() { return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Parses a PEM SubjectPublicKeyInfo by hand into modulus and exponent, then imports them
        /// into a CryptoAPI RSA provider. Malformed input throws an exception whose message
        /// mentions ASN.1, which LicenseErrorCode reports as "signature".
        /// </summary>
        private static RSACryptoServiceProvider CreateRsaFromPem(string pem)
        {
            byte[] der = ReadSubjectPublicKeyInfo(Convert.FromBase64String((pem ?? "").Replace("-----BEGIN PUBLIC KEY-----", string.Empty).Replace("-----END PUBLIC KEY-----", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Trim()));
            int offset = 0;
            int sequenceEnd = ReadSequence(der, ref offset);
            byte[] modulus = TrimLeadingZero(ReadInteger(der, ref offset));
            byte[] exponent = TrimLeadingZero(ReadInteger(der, ref offset));
            // The RSAPublicKey sequence must hold exactly the two integers; extra bytes are
            // rejected.
            if (offset != sequenceEnd) throw new InvalidOperationException("Unexpected RSA key tail.");
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters { ProviderType = 24 });
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            return rsa;
        }

        /// <summary>
        /// Skips the outer SEQUENCE header, then jumps past the algorithm SEQUENCE to its end
        /// offset. It then reads the BIT STRING (tag 3), whose first byte counts unused bits and
        /// must be 0. The rest is returned as the inner RSAPublicKey.
        /// </summary>
        private static byte[] ReadSubjectPublicKeyInfo(byte[] der) { int offset = 0; ReadSequence(der, ref offset); offset = ReadSequence(der, ref offset); byte[] bits = ReadElement(der, ref offset, 3); if (bits.Length < 2 || bits[0] != 0) throw new InvalidOperationException("Unsupported public key bit string."); byte[] key = new byte[bits.Length - 1]; Buffer.BlockCopy(bits, 1, key, 0, key.Length); return key; }
        /// <summary>
        /// Consumes the tag and length and returns the offset where the contents end, leaving
        /// offset at the start of the contents.
        /// </summary>
        private static int ReadSequence(byte[] data, ref int offset) { if (offset >= data.Length || data[offset++] != 0x30) throw new InvalidOperationException("Unexpected ASN.1 sequence."); int len = ReadLength(data, ref offset); if (len < 0 || offset + len > data.Length) throw new InvalidOperationException("Invalid ASN.1 sequence length."); return offset + len; }
        private static byte[] ReadInteger(byte[] data, ref int offset) { return ReadElement(data, ref offset, 0x02); }
        /// <summary>
        /// Copies the element's contents and moves offset past them, after checking the tag and
        /// that the length fits the buffer.
        /// </summary>
        private static byte[] ReadElement(byte[] data, ref int offset, byte expectedTag) { if (offset >= data.Length || data[offset++] != expectedTag) throw new InvalidOperationException("Unexpected ASN.1 tag."); int len = ReadLength(data, ref offset); if (len < 0 || offset + len > data.Length) throw new InvalidOperationException("Invalid ASN.1 length."); byte[] item = new byte[len]; Buffer.BlockCopy(data, offset, item, 0, len); offset += len; return item; }
        /// <summary>
        /// Short form is a single byte below 0x80. In long form the low bits count the following
        /// length bytes (1 to 4). Example: 0x82 0x01 0x0A reads as 266.
        /// </summary>
        private static int ReadLength(byte[] data, ref int offset) { if (offset >= data.Length) throw new InvalidOperationException("Missing ASN.1 length."); int first = data[offset++]; if ((first & 0x80) == 0) return first; int count = first & 0x7f; if (count == 0 || count > 4 || offset + count > data.Length) throw new InvalidOperationException("Unsupported ASN.1 length."); int value = 0; for (int i = 0; i < count; i++) value = (value << 8) | data[offset++]; return value; }
        /// <summary>
        /// DER integers get a leading 0x00 when the high bit is set, and RSAParameters takes
        /// unsigned bytes. At least one byte is kept. Example: 00 C3 5A becomes C3 5A.
        /// </summary>
        private static byte[] TrimLeadingZero(byte[] value) { int start = 0; while (start < value.Length - 1 && value[start] == 0) start++; if (start == 0) return value; byte[] trim = new byte[value.Length - start]; Buffer.BlockCopy(value, start, trim, 0, trim.Length); return trim; }

        /// <summary>
        /// Lowercases and keeps only a–z and 0–9. Null input and an empty result both become "x".
        /// </summary>
        private static string CleanName(string value) { string text = (value ?? "x").ToLowerInvariant(); StringBuilder sb = new StringBuilder(text.Length); foreach (char ch in text) if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) sb.Append(ch); return sb.Length > 0 ? sb.ToString() : "x"; }
        private static string UserHome() { string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); return !string.IsNullOrEmpty(profile) ? profile : (Environment.GetEnvironmentVariable("USERPROFILE") ?? ""); }
        /// <summary>
        /// Falls back from Desktop to Documents to the user home, then to the current directory.
        /// </summary>
        private static string DefaultDocumentDir() { string user = UserHome(); string desktop = Path.Combine(user, "Desktop"); string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal); if (Directory.Exists(desktop)) return desktop; if (!string.IsNullOrEmpty(docs) && Directory.Exists(docs)) return docs; return !string.IsNullOrEmpty(user) ? user : "."; }
        /// <summary>
        /// Replaces invalid file name characters and whitespace runs with '_', trims '_' from the
        /// ends and cuts to 80 characters. Example: "my request?.txt" becomes "my_request_.txt".
        /// </summary>
        private static string SafeFilePart(string value) { string safe = (value ?? ""); foreach (char bad in Path.GetInvalidFileNameChars()) safe = safe.Replace(bad, '_'); safe = Regex.Replace(safe, "\\s+", "_").Trim('_'); if (safe.Length > 80) safe = safe.Substring(0, 80); return safe.Length > 0 ? safe : "MIREVIK_license_request.txt"; }

        /// <summary>
        /// Everything here is derived anew by BuildInfo on each call; nothing is persisted in this
        /// form.
        /// </summary>
        private sealed class LicenseRuntimeInfo
        {
            public string Fingerprint;
            public string Product;
            public string PanelBuild;
            public int MachineCodeVersion;
            public string MachineCode;
            public string LicenseScope;
            public string[] LicensedHosts;
            public string HostApp;
            public string HostVersion;
            public string Os;
            public string[] LicensePaths;
            public string[] DemoPaths;
            public string DemoMarkerSubKey;
            public string CorelActPath;
            public string HostStatePath;
            public string HostDemoPath;
            /// <summary>
            /// Only the gate path is exposed. The license, demo, host state and registry locations
            /// are kept internal.
            /// </summary>
            public object ToWire()
            {
                return new
                {
                    ok = true,
                    fingerprint = Fingerprint,
                    product = Product,
                    panelBuild = PanelBuild,
                    machineCodeVersion = MachineCodeVersion,
                    machineCode = MachineCode,
                    licenseScope = LicenseScope,
                    licensedHosts = LicensedHosts,
                    hostApp = HostApp,
                    hostVersion = HostVersion,
                    os = Os,
                    coreActPath = CorelActPath
                };
            }
        }

        /// <summary>
        /// Payload is the verified payload. Meta holds the check status and block flags, and State
        /// the whole parsed file.
        /// </summary>
        private sealed class HostState
        {
            public JObject State;
            public JObject Signed;
            public JObject Payload;
            public JObject Meta;
        }

        /// <summary>
        /// In-memory form of the sealed demo file. Blocked states built from seal or read failures
        /// carry an Issue and leave the dates and Line unset.
        /// </summary>
        private sealed class HostDemoState
        {
            public int Remaining;
            public int Limit;
            public string CreatedAt;
            public string UpdatedAt;
            public int GenerationCount;
            public string Line;
            public string Fingerprint;
            public bool Blocked;
            public string Issue;
        }

        /// <summary>
        /// Result of EvaluateRuntimeGate. Mode is "licensed" or "demo"; Reason is "ok" when
        /// allowed, otherwise the code EnsureRuntimeAllowed puts after "[LICENSE]".
        /// </summary>
        private sealed class RuntimeDecision
        {
            public bool Allowed;
            public string Mode;
            public string Reason;
            public HostState License;
            public HostDemoState Demo;

            public static RuntimeDecision AllowedLicense(HostState state, HostDemoState demo)
            {
                return new RuntimeDecision { Allowed = true, Mode = "licensed", Reason = "ok", License = state, Demo = demo };
            }

            public static RuntimeDecision AllowedDemo(HostDemoState demo)
            {
                return new RuntimeDecision { Allowed = true, Mode = "demo", Reason = "ok", Demo = demo };
            }

            public static RuntimeDecision Blocked(string mode, string reason, HostState state, HostDemoState demo)
            {
                return new RuntimeDecision { Allowed = false, Mode = mode, Reason = reason, License = state, Demo = demo };
            }

            /// <summary>
            /// ok is always true and means the status was computed; allowed carries the decision. A
            /// blocked Band license still reports its details with blocked true.
            /// </summary>
            public object ToWire()
            {
                JObject payload = License != null ? License.Payload : null;
                JObject meta = License != null ? License.Meta : null;
                return new
                {
                    ok = true,
                    allowed = Allowed,
                    mode = Mode,
                    reason = Reason,
                    license = payload == null ? null : new
                    {
                        active = Allowed && Mode == "licensed",
                        licenseId = (string)payload["licenseId"],
                        licenseType = (string)payload["licenseType"],
                        owner = (string)payload["owner"],
                        email = (string)payload["email"],
                        product = (string)payload["product"],
                        licenseScope = (string)payload["licenseScope"],
                        machineCodeVersion = (int?)payload["machineCodeVersion"],
                        machineCode = (string)payload["machineCode"],
                        licensedHosts = payload["licensedHosts"],
                        hostApp = (string)payload["hostApp"],
                        hostVersion = (string)payload["hostVersion"],
                        seatIndex = (int?)payload["seatIndex"],
                        maxSeats = (int?)payload["maxSeats"],
                        seats = (int?)payload["seats"],
                        blocked = meta != null && (bool?)meta["blocked"] == true,
                        reason = meta != null ? (string)meta["reason"] : ""
                    },
                    demo = Demo == null ? null : new
                    {
                        remaining = Demo.Remaining,
                        limit = Demo.Limit,
                        available = !Demo.Blocked && Demo.Remaining > 0,
                        state = Demo.Blocked ? "blocked" : (Demo.Remaining > 0 ? "ready" : "exhausted"),
                        issue = Demo.Issue ?? ""
                    }
                };
            }
        }
    }
}

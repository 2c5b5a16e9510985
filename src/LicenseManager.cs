/*
 * Derives a per-PC ID from the Windows machine GUID, checks signed serials against it, and keeps
 * the activation state for one run of the app. OpenSession computes the ID, or carries on without
 * it, and builds a LicenseSession. That constructor reads a DPAPI-protected activation file and,
 * if that does not license the PC, a plain-text legacy file, passing each through TryValidate.
 * Activate validates a typed serial the same way and only then saves it, encrypted for the current
 * user, through a temporary file. SerialActivationForm shows the PC ID and the session notice, and
 * hands the entered serial to LicenseSession.Activate.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AutomotiveLogViewer {
    static class LicenseManager {
        /// <summary>
        /// This text goes into both the machine-ID hash and the signed text. Changing it changes
        /// every PC ID and invalidates every serial already issued.
        /// </summary>
        const string ProductId = "QuaveTo Datalog Viewer";
        /// <summary>
        /// RSA public key in the XML form that FromXmlString reads. It can only verify signatures,
        /// never create them.
        /// </summary>
        const string PublicKey = "<RSAKeyValue><Modulus>woPnVlqciu2vNFdbFmjXyr8YURq8WgURWURNLyIEcS9+CqCz1X0g/8MAjqaFfKr5ByhGrAjsRJMtz3joUPYEMVxfcZHY7QwAH6vmnMlj6LfjNhdq8RWOIh8ORgcgZp5kWVn1gzolJk0y7WbCHtpxKwsRh15t1cC4XxM0PwmYCunY5GKkv20Rr/uQ2vlSTTS/nBGNaWOznMEkuPJiZTWyJiyGYlJdGzsUGhDyUKbPMbcQxNxsORXP7WdDTNtjHaV9gsYA/++Z4atRdpMBt/XMBTegBI0ao/sPQIms1RyBJpPgih2uJywmfinHh7mG1mn3n8oUJIEgBGje2M8btIC0rQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Hashes "ProductId|MachineGuid" with SHA-256 and keeps the first 16 of the 32 bytes. The
        /// result is 32 uppercase hex characters, the exact shape TryValidate requires for the
        /// serial's second field. It throws InvalidOperationException when the GUID is missing,
        /// which StorageException counts as recoverable.
        /// </summary>
        internal static string GetMachineId() {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false)) {
                // The key is null when the subkey is absent, and the "as string" cast yields null
                // for a non-string value, so both cases reach the blank check below.
                string machine = key == null ? null : key.GetValue("MachineGuid") as string;
                if (string.IsNullOrWhiteSpace(machine)) throw new InvalidOperationException(
                    "Windows did not provide a machine identifier. The license cannot be verified on this PC.");
                using (var digest = SHA256.Create()) {
                    // The GUID is trimmed so that surrounding whitespace in the registry value
                    // cannot change the ID.
                    byte[] hash = digest.ComputeHash(Encoding.UTF8.GetBytes(ProductId + "|" + machine.Trim()));
                    // BitConverter gives pairs such as "A1-B2-…". Removing the hyphens from 16
                    // bytes leaves exactly 32 characters.
                    return BitConverter.ToString(hash, 0, 16).Replace("-", "");
                }
            }
        }

        /// <summary>
        /// Validates against the embedded key. The four-argument overload lets LicenseSession
        /// supply the key it was given.
        /// </summary>
        internal static bool TryValidate(string serial, string machineId, out string error) {
            return TryValidate(serial, machineId, PublicKey, out error);
        }

        /// <summary>
        /// A serial has four dot-separated fields: "IT1", the 32-hex PC ID, a second 32-hex field,
        /// and a base64url RSA signature. The error text is set first, so every false path reports
        /// the same message. Only a successful signature check returns true.
        /// </summary>
        internal static bool TryValidate(string serial, string machineId, string publicKey, out string error) {
            error = "Serial number is invalid or was issued for a different PC.";
            // The 512-character ceiling matches the activation form's MaxLength. A null machine
            // ID, as when no PC ID is available, always fails here.
            if (string.IsNullOrWhiteSpace(serial) || serial.Length > 512 || string.IsNullOrWhiteSpace(machineId)) return false;
            string[] parts = serial.Trim().Split('.');
            if (parts.Length != 4 || parts[0] != "IT1" || !IsHex(parts[1], 32) || !IsHex(parts[2], 32) ||
                !string.Equals(parts[1], machineId, StringComparison.OrdinalIgnoreCase)) return false;
            // Converts base64url to standard base64 by mapping '-' to '+' and '_' to '/'.
            byte[] signature; string encoded = parts[3].Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding. For 342 characters, 342 % 4 = 2 and (4 - 2) % 4 = 2,
            // so two '=' are added. For 344 characters, (4 - 0) % 4 = 0, so nothing is added.
            encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
            try { signature = Convert.FromBase64String(encoded); } catch (FormatException) { return false; }
            // The issuer must sign exactly "ProductId|1|ID|FIELD" with both hex fields in
            // uppercase. Uppercasing here makes the serial's letter case irrelevant to the
            // signature.
            string canonical = ProductId + "|1|" + parts[1].ToUpperInvariant() + "|" + parts[2].ToUpperInvariant();
            byte[] payload = Encoding.UTF8.GetBytes(canonical);
            // With PersistKeyInCsp off, the imported key is not kept in a key container. A
            // malformed key or signature that raises CryptographicException returns false instead
            // of propagating.
            try { using (var rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
                // This VerifyData overload uses PKCS#1 v1.5 padding with SHA-256, so the issuer
                // must sign with the same scheme.
                return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
            } } catch (CryptographicException) { return false; }
        }

        /// <summary>
        /// A storage-type failure, including the missing-GUID case, leaves the machine ID null, and
        /// the session then opens on the Free tier with a notice. Any other exception propagates to
        /// the caller.
        /// </summary>
        internal static LicenseSession OpenSession() {
            string machineId = null;
            try { machineId = GetMachineId(); }
            catch (Exception ex) { if (!LicenseSession.StorageException(ex)) throw; }
            // The encrypted activation file lives under the user's local app data. The legacy file
            // sits next to the executable.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new LicenseSession(machineId, Path.Combine(localAppData, "QuaveToDatalogViewerPreview", "activation.dat"), PublicKey,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DatalogViewer.license"));
        }

        /// <summary>
        /// Passes only for exactly the given length and ASCII hex digits of either case.
        /// </summary>
        static bool IsHex(string value, int length) {
            return value.Length == length && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
        }
    }

    /// <summary>
    /// Holds the PC ID, storage path and verification key for one run. Only the constructor and
    /// Activate change IsLicensed and Notice.
    /// </summary>
    sealed class LicenseSession {
        /// <summary>
        /// Extra DPAPI input that must be identical for Protect and Unprotect. Changing it makes
        /// existing activation files undecryptable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuaveTo Datalog Viewer|1");
        string path, publicKey;
        internal string MachineId { get; private set; }
        internal bool IsLicensed { get; private set; }
        internal string Notice { get; private set; }

        internal LicenseSession(string machineId, string storagePath, string verificationKey, string legacyPath = null) {
            MachineId = machineId; path = storagePath; publicKey = verificationKey;
            Notice = machineId == null ? "PC ID unavailable; Free version remains usable. Activation requires a Windows PC ID." : null;
            try {
                // The encrypted file is checked first. The legacy file is consulted only when the
                // PC is still unlicensed afterwards.
                if (File.Exists(path)) {
                    var info = new FileInfo(path);
                    // Size caps are checked before anything is read: 8 KiB for the encrypted file
                    // and 1 KiB for the legacy text.
                    if (info.Length > 8 * 1024L) throw new InvalidDataException("Activation file is too large.");
                    byte[] protectedBytes = File.ReadAllBytes(path);
                    // CurrentUser scope means only the Windows user who saved the file can decrypt
                    // it. For anyone else, Unprotect raises CryptographicException.
                    byte[] data = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                    string error;
                    IsLicensed = LicenseManager.TryValidate(Encoding.UTF8.GetString(data), MachineId, publicKey, out error);
                    if (!IsLicensed) Notice = error;
                }
                // The legacy file holds the serial as plain text, with no DPAPI layer.
                if (!IsLicensed && legacyPath != null && File.Exists(legacyPath)) {
                    var info = new FileInfo(legacyPath);
                    if (info.Length > 1024L) throw new InvalidDataException("Legacy activation file is too large.");
                    string error;
                    IsLicensed = LicenseManager.TryValidate(File.ReadAllText(legacyPath), MachineId, publicKey, out error);
                    if (!IsLicensed) Notice = error;
                }
            } catch (Exception ex) {
                // Only exception types accepted by StorageException downgrade the session to Free
                // with an explanatory notice. Anything else is rethrown.
                if (!StorageException(ex)) throw;
                Notice = "Saved activation could not be verified; using Free version. " + ex.Message;
            }
        }

        /// <summary>
        /// Nothing is written unless the serial validates. The file is written to a uniquely named
        /// temp file and then swapped into place, so an existing activation file is replaced whole.
        /// The finally block removes the temp file on failure. IsLicensed changes only after the
        /// file is in place.
        /// </summary>
        internal bool Activate(string serial, out string error) {
            if (!LicenseManager.TryValidate(serial, MachineId, publicKey, out error)) return false;
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(serial.Trim()), Entropy, DataProtectionScope.CurrentUser));
                // File.Replace needs an existing target and File.Move needs an absent one, hence
                // the branch.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                IsLicensed = true; Notice = null; return true;
            } catch (Exception ex) {
                if (!StorageException(ex)) throw;
                error = "Could not save activation; your current tier is unchanged. " + ex.Message;
                return false;
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Decides which exceptions count as environmental and can be survived. Subclasses also
        /// match, so ArgumentNullException counts through ArgumentException.
        /// </summary>
        internal static bool StorageException(Exception ex) {
            return ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException ||
                ex is System.Security.SecurityException || ex is InvalidOperationException || ex is ArgumentException;
        }
    }

    sealed class SerialActivationForm : System.Windows.Forms.Form {
        readonly LicenseSession session;
        readonly System.Windows.Forms.TextBox serial = new System.Windows.Forms.TextBox();
        readonly System.Windows.Forms.Label message = new System.Windows.Forms.Label();
        internal const string Features = "Free: one log, up to 2 graphs, up to 4 selected channels per graph. Zoom, pan, scales, colors and Save Configuration included.\r\n\r\nPaid single-PC serial: two logs, up to 4 graph panels, unrestricted channel selections, side-by-side comparison and Overlay workspace switching, two-log manual/automatic alignment, dashboard with detachable value tiles, and Save graphs PNG.\r\n\r\nTo purchase, send this PC ID to QuaveTo / your license issuer and request a paid single-PC serial. No checkout or payment is performed here. Supported formats and experimental decoding limitations are unchanged.";

        internal SerialActivationForm(LicenseSession license) {
            session = license;
            Text = "Activate QuaveTo Datalog Viewer";
            Name = "SerialActivation";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = true; ClientSize = new System.Drawing.Size(590, 520);
            Font = new System.Drawing.Font("Segoe UI", 9F); BackColor = AppTheme.Background; ForeColor = AppTheme.Text;
            var title = new System.Windows.Forms.Label { Text = "SINGLE-PC LICENSE ACTIVATION", Font = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold), ForeColor = AppTheme.Text, Location = new System.Drawing.Point(24, 22), Size = new System.Drawing.Size(540, 34) };
            Controls.Add(title);
            Controls.Add(new System.Windows.Forms.Label { Text = Features, Location = new System.Drawing.Point(26, 66), Size = new System.Drawing.Size(530, 170), ForeColor = AppTheme.Muted });
            Controls.Add(new System.Windows.Forms.Label { Text = "PC ID  (send this ID to the license issuer)", Location = new System.Drawing.Point(26, 245), Size = new System.Drawing.Size(530, 22) });
            // Read-only, so the user can select and copy the ID. It shows "Unavailable" when no
            // machine ID could be derived.
            var pc = new System.Windows.Forms.TextBox { Name = "LicensePcId", Text = session.MachineId ?? "Unavailable", ReadOnly = true, Location = new System.Drawing.Point(26, 270), Size = new System.Drawing.Size(530, 27), Font = new System.Drawing.Font("Consolas", 10F), BackColor = AppTheme.Surface, ForeColor = AppTheme.Text };
            Controls.Add(pc);
            Controls.Add(new System.Windows.Forms.Label { Text = "Serial number", Location = new System.Drawing.Point(26, 310), Size = new System.Drawing.Size(530, 22) });
            // The 512 limit mirrors TryValidate's length check, and the password character keeps
            // the serial hidden on screen.
            serial.Name = "LicenseSerial"; serial.Location = new System.Drawing.Point(26, 335); serial.MaxLength = 512; serial.UseSystemPasswordChar = true; serial.Size = new System.Drawing.Size(530, 28); serial.Font = new System.Drawing.Font("Consolas", 9F); Controls.Add(serial);
            message.Name = "LicenseMessage"; message.Location = new System.Drawing.Point(26, 370); message.Size = new System.Drawing.Size(530, 80); message.ForeColor = AppTheme.Muted; message.Text = session.Notice ?? ""; Controls.Add(message);
            var activate = new System.Windows.Forms.Button { Name = "ActivateLicense", Text = "Activate", Location = new System.Drawing.Point(366, 278), Size = new System.Drawing.Size(92, 32), BackColor = AppTheme.Accent, ForeColor = AppTheme.Text, FlatStyle = System.Windows.Forms.FlatStyle.Flat };
            activate.Click += Activate; Controls.Add(activate);
            // Because its DialogResult is Cancel, clicking Continue closes the dialog with Cancel
            // and no activation.
            var cancel = new System.Windows.Forms.Button { Name = "CancelActivation", Text = "Continue", Location = new System.Drawing.Point(464, 278), Size = new System.Drawing.Size(92, 32), DialogResult = System.Windows.Forms.DialogResult.Cancel, BackColor = AppTheme.Surface, ForeColor = AppTheme.Text, FlatStyle = System.Windows.Forms.FlatStyle.Flat };
            // Both buttons move to y = 474, below the message label, which ends at 370 + 80 = 450.
            // This overrides the Top values set above. Pressing Enter triggers Activate.
            Controls.Add(cancel); activate.Top = cancel.Top = 474; AcceptButton = activate; CancelButton = cancel;
        }

        void Activate(object sender, EventArgs e) {
            // On failure the dialog stays open and shows the error in red. On success it closes
            // with OK.
            string error; if (!session.Activate(serial.Text, out error)) { message.Text = error; message.ForeColor = System.Drawing.Color.FromArgb(255, 119, 119); return; }
            DialogResult = System.Windows.Forms.DialogResult.OK; Close();
        }
    }
}

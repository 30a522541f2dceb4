// The product's own library behind the AutoCAD plug-in: the cloud session, the account window, the
// STL export options and the upload. The cloud's address is the SOLMEREL_CLOUD environment variable.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace _solmeRelPlugin
{
    /// <summary>
    /// Holds the STL file name; initStlExportOptions shows it in a text box and writes back what
    /// the user typed.
    /// </summary>
    public class ExportOptions
    {
        public string fileName;
    }

    public static class Plugin
    {
        /// <summary>
        /// A null token means signed out. Sign-in sets email and token together and writes both to
        /// the session file. The token goes, exactly as the cloud returned it, into the
        /// Authorization header of each upload.
        /// </summary>
        static string email, token;
        static string folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "solmeRel");
        // The sign-in kept for the next start: the email, then the cloud's token.
        static string session => Path.Combine(folder, "session");

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists. The session file must hold
        /// at least two lines, the email and then the token, or reading lines[1] throws.
        /// </summary>
        public static void initSession()
        {
            Directory.CreateDirectory(folder);
            if (File.Exists(session))
            {
                var lines = File.ReadAllLines(session);
                email = lines[0];
                token = lines[1];
            }
        }

        /// <summary>
        /// Shows one of two windows, depending on the token. When signed in, only the sign-out
        /// button's OK clears the session; closing the window any other way keeps it. When signed
        /// out, the sign-in button's DialogResult is None, so a click never closes the window by
        /// itself. Only a successful login closes it; a failed one shows the error in status and
        /// leaves the window open for another try.
        /// </summary>
        public static void accountForm()
        {
            if (token != null)
            {
                if (show("Account", label("Signed in as " + email, "user"), button("Sign out", "signOut", DialogResult.OK)) == DialogResult.OK)
                {
                    token = null;
                    File.Delete(session);
                }
                return;
            }
            var mail = new TextBox { Name = "email", Width = 250 };
            var password = new TextBox { Name = "password", Width = 250, UseSystemPasswordChar = true };
            var status = label("", "status");
            var signIn = button("Sign in", "signIn", DialogResult.None);
            signIn.Click += (sender, e) =>
            {
                try
                {
                    using (var web = cloud())
                        token = Encoding.UTF8.GetString(web.UploadValues("login", new NameValueCollection { { "email", mail.Text }, { "password", password.Text } }));
                    email = mail.Text;
                    // This runs only after the login call returned, so a refused login writes no
                    // session file.
                    File.WriteAllLines(session, new[] { email, token });
                    signIn.FindForm().Close();
                }
                catch (WebException ex)
                {
                    status.Text = error(ex);
                }
            };
            show("Account", label("Email"), mail, label("Password"), password, signIn, status);
        }

        /// <summary>
        /// Returns false when the user cancels or closes the window, leaving options.fileName as it
        /// was; the mode argument is not read.
        /// </summary>
        public static bool initStlExportOptions(ref ExportOptions options, int mode)
        {
            var name = new TextBox { Name = "fileName", Text = options.fileName, Width = 250 };
            if (show("STL export options", label("File name"), name, button("OK", "ok", DialogResult.OK), button("Cancel", "cancel", DialogResult.Cancel)) != DialogResult.OK)
                return false;
            options.fileName = name.Text;
            return true;
        }

        /// <summary>
        /// When signed out, this first opens the account window. If the user closes it without
        /// signing in, nothing is uploaded. The file goes as the POST body, and the query carries
        /// only the file's name, the version and postAction. Only WebException is caught, so a file
        /// that can't be read throws out of this method.
        /// </summary>
        public static void uploadForm(string file, string version, int postAction)
        {
            if (token == null)
                accountForm();
            if (token == null)
                return;
            string answer;
            try
            {
                using (var web = cloud())
                {
                    web.Headers[HttpRequestHeader.Authorization] = token;
                    answer = Encoding.UTF8.GetString(web.UploadData("upload?name=" + Uri.EscapeDataString(Path.GetFileName(file)) +
                        "&version=" + Uri.EscapeDataString(version) + "&postAction=" + postAction, File.ReadAllBytes(file)));
                }
            }
            catch (WebException ex)
            {
                answer = error(ex);
            }
            show("Upload", label(answer, "answer"), button("OK", "ok", DialogResult.OK));
        }

        static WebClient cloud() => new WebClient { BaseAddress = Environment.GetEnvironmentVariable("SOLMEREL_CLOUD") };

        // The cloud's own message where it answered, else what kept it from answering.
        static string error(WebException ex)
        {
            if (ex.Response == null)
                return ex.Message;
            using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        static Label label(string text, string name = "") => new Label { Text = text, Name = name, AutoSize = true };

        static Button button(string text, string name, DialogResult result) => new Button { Text = text, Name = name, DialogResult = result };

        /// <summary>
        /// Stacks the controls top-down in a modal window. It returns the DialogResult of the
        /// button that closed the window, or Cancel when the window's close box was used.
        /// </summary>
        static DialogResult show(string title, params Control[] controls)
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
            panel.Controls.AddRange(controls);
            using (var form = new Form { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, StartPosition = FormStartPosition.CenterScreen })
            {
                form.Controls.Add(panel);
                return form.ShowDialog();
            }
        }
    }
}

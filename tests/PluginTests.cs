using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using _pelbeRa;
using acad;
using Autodesk.AutoCAD.Interop;
using Autodesk.Windows;
using Xunit;

// The cloud stand-in on a loopback port, and the plug-in loaded into the stand-in host.
public class Cloud : IDisposable
{
    readonly Process server;

    public Cloud()
    {
        server = Process.Start(new ProcessStartInfo("python3", "../../../../stubs/cloud.py 8766") { UseShellExecute = false, RedirectStandardOutput = true });
        // Waits for the server's first line of output before any test sends it a request.
        server.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("SOLMEREL_CLOUD", "http://127.0.0.1:8766/");
        // Finds the plug-in's assembly through the handler type, registers its commands and calls
        // its Initialize once for the fixture.
        Host.Load(typeof(RibbonButtonCommandHandler).Assembly.Location);
    }

    public void Dispose() => server.Kill();
}

public class PluginTests : IClassFixture<Cloud>
{
    static readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "solmeRel");
    static readonly string session = Path.Combine(folder, "session");

    static string Drawing(string name, int triangles)
    {
        string file = Path.Combine(Path.GetTempPath(), name + ".txt");
        File.WriteAllLines(file, Enumerable.Range(1, triangles).Select(i => $"0 0 {i} 1 0 {i} 0 2 {i}"));
        return file;
    }

    // Runs typed input and gives what it printed; each step answers the next window that opens.
    static string Type(string input, params Action<Form>[] steps)
    {
        var queue = new Queue<Action<Form>>(steps);
        Form last = null;
        System.Exception failure = null;
        var output = new StringWriter();
        // A WinForms timer ticks inside ShowDialog's modal loop, so the steps run while
        // SendCommand below is still blocked inside a plug-in window.
        using (var timer = new Timer { Interval = 50 })
        {
            timer.Tick += (sender, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault();
                // A window already answered is skipped even if it stays open, so each step runs
                // exactly once, on the newest visible form.
                if (form == null || form == last || !form.Visible || queue.Count == 0)
                    return;
                last = form;
                // A failing step closes its window so that ShowDialog returns and the command can
                // finish; the failure is asserted after the input has run.
                try { queue.Dequeue()(form); }
                catch (System.Exception ex) { failure = ex; form.Close(); }
            };
            timer.Start();
            // From here on, everything the input prints lands in the returned string.
            Console.SetOut(output);
            new AcadDocument().SendCommand(input);
        }
        Assert.Null(failure);
        // A step still queued means a window it expected never opened.
        Assert.Empty(queue);
        return output.ToString();
    }

    static Control Find(Form form, string name) => form.Controls.Find(name, true)[0];

    static void Press(Form form, string button) => ((Button)Find(form, button)).PerformClick();

    static Action<Form> SignIn(string password) => form =>
    {
        Find(form, "email").Text = "user@example.com";
        Find(form, "password").Text = password;
        Press(form, "signIn");
    };

    /// <summary>
    /// Rereads the session, then opens the account window. When signed in, it presses sign-out;
    /// otherwise it just closes the sign-in window.
    /// </summary>
    static void SignOut() => Type("initsolmeRelRibbon CLICK Account ", form =>
    {
        if (form.Controls.Find("signOut", true).Any())
            Press(form, "signOut");
        form.Close();
    });

    static string Files()
    {
        using (var web = new WebClient { BaseAddress = Environment.GetEnvironmentVariable("SOLMEREL_CLOUD") })
        {
            // The token is the session file's second line, as written on sign-in.
            web.Headers[HttpRequestHeader.Authorization] = File.ReadAllLines(session)[1];
            return web.DownloadString("files");
        }
    }

    [Fact]
    public void LoadWaitsForTheRibbon()
    {
        Assert.Null(ComponentManager.Ribbon);
        Assert.NotNull(typeof(ComponentManager).GetField("ItemInitialized", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }

    [Fact]
    public void InitRibbonSetsUpTheSession()
    {
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Type("initsolmeRelRibbon ");
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void ExportStlWritesTheDrawing()
    {
        Host.Open(Drawing("part", 2));
        string file = Path.Combine(Path.GetTempPath(), "my part.stl");
        // The quotes keep the path's space inside one answer, since the host otherwise ends an
        // answer at a space.
        Type($"ExportStl \"{file}\" ");
        using (var reader = new BinaryReader(File.OpenRead(file)))
        {
            reader.ReadBytes(80);
            Assert.Equal(2, reader.ReadInt32());
            // The first record is a zero normal followed by the first face line, 0 0 1 1 0 1 0 2
            // 1.
            Assert.Equal(new float[] { 0, 0, 0, 0, 0, 1, 1, 0, 1, 0, 2, 1 }, Enumerable.Range(0, 12).Select(i => reader.ReadSingle()));
        }
        File.Delete(file);
        // A lone newline gives an empty file name, which the test expects to be refused with this
        // message and no file.
        Assert.Contains("No STL filename was provided", Type("ExportStl \n"));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void GetAcadCurVerKeyFollowsBothCurVerValues()
    {
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Autodesk\AutoCAD"))
            key.SetValue("CurVer", "R23.0");
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Autodesk\AutoCAD\R23.0"))
            key.SetValue("CurVer", "ACAD-3001:409");
        // The two CurVer values chain: R23.0 under AutoCAD, then ACAD-3001:409 under that key.
        Assert.Equal(@"Software\Autodesk\AutoCAD\R23.0\ACAD-3001:409", new RibbonButtonCommandHandler().GetAcadCurVerKey());
    }

    [Fact]
    public void AccountSignsInKeepsItAndSignsOut()
    {
        SignOut();
        string refusal = null;
        // One window gets both attempts. The wrong password leaves it open, with the cloud's
        // refusal in status and no session file, and the right password then closes it.
        Type("CLICK Account ", form => { SignIn("wrong")(form); refusal = Find(form, "status").Text; Assert.False(File.Exists(session)); SignIn("secret")(form); });
        Assert.Equal("Wrong email or password", refusal);
        var kept = File.ReadAllLines(session);
        Assert.Equal("user@example.com", kept[0]);
        // Changing only the email lets the next lines check that initsolmeRelRibbon takes the user
        // from the file rather than from memory.
        File.WriteAllLines(session, new[] { "other@example.com", kept[1] });
        string user = null;
        Type("initsolmeRelRibbon CLICK Account ", form => { user = Find(form, "user").Text; Press(form, "signOut"); });
        Assert.Equal("Signed in as other@example.com", user);
        Assert.False(File.Exists(session));
    }

    [Fact]
    public void ButtonsSendTheDrawingToTheCloud()
    {
        Host.Open(Drawing("part", 3));
        SignOut();
        var answers = new List<string>();
        Action<Form> ok = form => Press(form, "ok"), answer = form => { answers.Add(Find(form, "answer").Text); form.Close(); };
        // Upload opens three windows in turn: the export options, the sign-in (the test signed out
        // above) and the cloud's answer.
        Type("CLICK Upload ", ok, SignIn("secret"), answer);
        Type("CLICK Print ", form => { Find(form, "fileName").Text = "renamed"; ok(form); }, answer);
        Type("CLICK IndustrialQ ", ok, answer);
        Assert.Equal(new[] { "Uploaded: part.stl", "Sent to print: renamed.stl", "Added to the industrial queue: part.stl" }, answers);
        // postAction is each button's index, 0 to 2. The size 234 is a binary STL of three
        // triangles: 80 + 4 + 3 × 50 bytes.
        var sent = new[] { "part", "renamed", "part" }.Select((name, action) => $"{{\"name\": \"{name}.stl\", \"version\": \"Autodesk AutoCAD 2019\", \"postAction\": {action}, \"size\": 234}}");
        string files = Files();
        Assert.EndsWith(string.Join(", ", sent) + "]", files);
        Assert.Empty(Directory.GetFiles(folder, "*.stl"));

        // Cancelling the options window is expected to open no further window.
        Type("CLICK Upload ", form => Press(form, "cancel"));
        Host.Open(Drawing("empty", 0));
        File.WriteAllText(Path.Combine(folder, "empty.stl"), "stale");
        string caption = null;
        // For an empty drawing, the test expects an Error window, no new upload on the cloud and
        // the stale STL removed.
        Type("CLICK Upload ", ok, form => { caption = form.Text; form.Close(); });
        Assert.Equal("Error", caption);
        Assert.Equal(files, Files());
        Assert.False(File.Exists(Path.Combine(folder, "empty.stl")));
    }
}

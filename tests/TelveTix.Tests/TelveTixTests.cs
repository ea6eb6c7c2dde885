/*
 * Tests the TelveTix plugin against an add-in process that is started once per class with two
 * folders and prints a line to confirm each contact, each opening and each call note. The helpers
 * create a contact and wait for the add-in's confirmation, or store a call in the Contacts folder.
 * Each test uses its own number so that contacts left in the shared process by other tests do not
 * match.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

// The Outlook add-in replacement, run for the tests on the address TelveTix names.
public sealed class AddIn : StubProcess
{
    public AddIn() : base("OutlookAddIn.exe", "Contacts Suppliers", "folders: Contacts, Suppliers") { }
}

public class TelveTixTests : IClassFixture<AddIn>
{
    readonly TelveTix.TelveTix telveTix = new TelveTix.TelveTix();
    readonly AddIn addIn;

    public TelveTixTests(AddIn addIn)
    {
        this.addIn = addIn;
    }

    static object Call(Task<object> call)
    {
        return call.GetAwaiter().GetResult();
    }

    static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    void AddContact(string number, string folder)
    {
        // 0 is success, and 8 is the count of trailing digits used to match numbers.
        Assert.Equal(0, Call(telveTix.CreateContact(new object[] { number, 8, folder })));
        addIn.WaitFor("added contact " + number + " in " + folder);
    }

    void StoreCall(string number, string state, string type, string start, string end)
    {
        // State comes before type here, and the folder is always Contacts.
        Assert.Equal(0, Call(telveTix.StoreCallInformation(new object[] { number, 8, state, type, start, end, "Contacts" })));
    }

    [Fact]
    public void SetLogPathSendsLaterLinesToThatFoldersLogAndAFullLogReplacesTheRotatedOne()
    {
        var folder = NewFolder();
        // The existing log is expected to replace TelveTix2.log whole, so the rotated file ends
        // with exactly this length while later lines start a new TelveTix.log.
        File.WriteAllText(Path.Combine(folder, "TelveTix.log"), new string('x', 5242881));
        File.WriteAllText(Path.Combine(folder, "TelveTix2.log"), "rotated before");
        Call(telveTix.SetLogPath(folder));
        Call(telveTix.GetFolders(null));
        var log = File.ReadAllText(Path.Combine(folder, "TelveTix.log"));
        Assert.Contains("Set plugin log path " + folder, log);
        Assert.Contains("Notice: Get folders.", log);
        Assert.Equal(5242881, new FileInfo(Path.Combine(folder, "TelveTix2.log")).Length);
    }

    [Fact]
    public void AddAndDelRegeditWriteTheAddInsKey()
    {
        var folder = NewFolder();
        var file = Path.Combine(folder, "VelraLiaAddIn.reg");
        Call(telveTix.SetLogPath(folder));
        Assert.Equal(0, Call(telveTix.AddRegedit(null)));
        Assert.Contains("\r\n[HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Outlook\\Addins\\VelraLiaAddIn]\r\n", File.ReadAllText(file));
        Assert.Equal(0, Call(telveTix.DelRegedit(null)));
        // In .reg syntax, a minus before the key path removes the key.
        Assert.Contains("\r\n[-HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Outlook\\Addins\\VelraLiaAddIn]\r\n", File.ReadAllText(file));
    }

    [Fact]
    public void GetFoldersAnswersTheAddInsFolders()
    {
        Assert.Equal("[\"Contacts\",\"Suppliers\"]", Call(telveTix.GetFolders(null)));
    }

    [Fact]
    public void ShowContactOpensTheContactWhoseLastDigitsMatch()
    {
        AddContact("33331001", "Suppliers");
        // Matching is by trailing digits: the number with a leading 0044 finds the contact, while
        // the same digits in the other folder, or a different last digit, answer -1.
        Assert.Equal(0, Call(telveTix.ShowContact(new object[] { "004433331001", 8, "Suppliers" })));
        addIn.WaitFor("opened contact 33331001 in Suppliers");
        Assert.Equal(-1, Call(telveTix.ShowContact(new object[] { "33331001", 8, "Contacts" })));
        Assert.Equal(-1, Call(telveTix.ShowContact(new object[] { "004433331009", 8, "Suppliers" })));
    }

    [Fact]
    public void StoreCallInformationPutsTheCallInFrontOfTheNotes()
    {
        AddContact("33332002", "Contacts");
        StoreCall("0133332002", "Answered", "Inbound", "2026-01-02 10:00:00", "2026-01-02 10:01:01");
        // The note shows the number as it was passed, 0133332002, and not only its matched digits;
        // 61 seconds apart is expected as 2 minutes.
        addIn.WaitFor("logged a call on contact 33332002 in Contacts, notes: \"" + new DateTime(2026, 1, 2, 10, 0, 0) + ": Inbound call from number 0133332002 (2 minutes)\\r\\n\"");
    }

    [Fact]
    public void CallLinesFollowTypeAndStateAndAMalformedTimeMakesAZeroLengthCall()
    {
        AddContact("33333003", "Contacts");
        StoreCall("33333003", "missed", "inbound", "2026-01-02 10:00:00", "2026-01-02 10:00:30");
        addIn.WaitFor("Missed inbound call from number 33333003\\r\\n");
        StoreCall("33333003", "Answered", "Outbound", "2026-01-02 10:00:00", "2026-01-02 10:03:00");
        addIn.WaitFor("Outbound call to number 33333003 (3 minutes)");
        // An empty type with the Busy state is expected as an outbound call that was not answered.
        StoreCall("33333003", "Busy", "", "2026-01-02 10:00:00", "2026-01-02 10:03:00");
        addIn.WaitFor("Not answered outbound call to number 33333003\\r\\n");
        StoreCall("33333003", "Answered", "Outbound", "2026-01-02 10:00", "2026-01-02 10:03:00");
        addIn.WaitFor("Outbound call to number 33333003 (0 minutes)");
    }

    [Fact]
    public void QuotesAndBackslashesInANumberOrFolderReachTheAddInWhole()
    {
        // Quotes and backslashes in both the number and the folder must arrive unchanged for the
        // later ShowContact to find the contact.
        AddContact("1'2\"3\\4", "Sup'pl\"ie\\rs");
        Assert.Equal(0, Call(telveTix.ShowContact(new object[] { "1'2\"3\\4", 8, "Sup'pl\"ie\\rs" })));
    }

    [Fact]
    public async Task ANonNumericMinNumberThrows()
    {
        // A MinNumber that is not a number fails with FormatException.
        await Assert.ThrowsAsync<FormatException>(() => telveTix.ShowContact(new object[] { "33331001", "eight", "Suppliers" }));
    }
}

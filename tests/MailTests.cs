/*
 * Tests the features that send mail: password recovery, the contact form and referral invitations,
 * along with the FAQ tree and its search. Sent messages are read as .eml files from a mail folder
 * under the solution root and matched by their X-Envelope-To header. Addresses are built from
 * fresh user names, so most tests can expect exactly one message per address. Recovery is checked
 * through to the link in the mail, which must unlock the account and make the mailed password
 * work.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Password recovery, FAQ, contact and referral; mails are read from the folder the SMTP stand-in writes.
public class MailTests
{
    private const string Password = "Secret#1x";

    /// <summary>
    /// Walks up from the test binaries' folder until it finds the solution file, then points into
    /// its .data/mail folder. If no ancestor holds the file, dir eventually becomes null and the
    /// loop throws.
    /// </summary>
    private static string MailFolder()
    {
        DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "CommunityForex.slnx"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, ".data", "mail");
    }

    // The messages whose envelope goes to this address.
    private static string[] MailsTo(string address)
    {
        // Multiline makes ^ match at each header line, and Escape makes the dots literal. \b stops
        // a match inside a longer word, so a search for a user's address doesn't pick up the
        // f1-prefixed referral address that ends with it.
        Regex to = new Regex("^X-Envelope-To: .*\\b" + Regex.Escape(address) + "\\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        // Every call rereads all the files, so mail sent since the last call is always seen.
        return Directory.GetFiles(MailFolder(), "*.eml").Select(File.ReadAllText).Where(m => to.IsMatch(m)).ToArray();
    }

    [Fact]
    public void PasswordRecoveryMailsANewPasswordThatUnlocksTheAccount()
    {
        WebSite site = new WebSite();
        string user = WebSite.NewUserName(), email = user + "@example.com";
        site.Register(user, Password);
        site.Get("Login.aspx");
        // The test expects these wrong passwords to lock the account, as the database check then
        // asserts.
        for (int i = 0; i < 5; i++) site.LogIn(user, "Wrong#1x");
        Assert.Equal(1, Convert.ToInt32(TestDatabase.Scalar("SELECT IsAccountLocked FROM [User] WHERE UserName=@u", "@u", user)));

        site.Get("PasswordRecovery.aspx");
        Assert.Contains("Account Information is sent to your Email Address", site.Post("txtEmail", email, "Button1", "Send"));

        // Assert.Single also fails if an earlier message went to the same address, which the fresh
        // name rules out.
        string mail = Assert.Single(MailsTo(email));
        Assert.Contains("Subject: Forgot User ID/Password Information", mail);
        Assert.Contains("Username: " + user + "<br>", mail);
        // The new password is cut from the mail body between 'Password: ' and the next <br>.
        string newPassword = Regex.Match(mail, "Password: (.*?)<br>").Groups[1].Value;
        // It must be as long as PasswordLength says. It must also appear as plain text in no hash
        // column, either in the user row or in the history.
        Assert.Equal(Convert.ToInt32(TestDatabase.Scalar("SELECT PasswordLength FROM GlobalSetting")), newPassword.Length);
        Assert.Equal(0, Convert.ToInt32(TestDatabase.Scalar("SELECT COUNT(*) FROM [User] WHERE Hash2=@p OR Hash=@p", "@p", newPassword))
            + Convert.ToInt32(TestDatabase.Scalar("SELECT COUNT(*) FROM PasswordHistory WHERE hash2=@p OR hash=@p", "@p", newPassword)));

        // nothing changes until the link in the mail is opened
        Assert.Equal(1, Convert.ToInt32(TestDatabase.Scalar("SELECT IsAccountLocked FROM [User] WHERE UserName=@u", "@u", user)));
        // The link is the first single-quoted href in the mail. Opening it puts the new password
        // in use and clears the lock that was still set just before.
        Assert.Contains("Your new password is now in use", site.Get(Regex.Match(mail, "href='([^']*)'").Groups[1].Value));
        Assert.Equal(0, Convert.ToInt32(TestDatabase.Scalar("SELECT IsAccountLocked FROM [User] WHERE UserName=@u", "@u", user)));

        WebSite again = new WebSite();
        again.LogIn(user, newPassword);
        Assert.EndsWith("/Default.aspx", again.Url);
    }

    [Fact]
    public void PasswordRecoveryOfAnUnknownEmailSaysSoAndMailsNothing()
    {
        WebSite site = new WebSite();
        string email = WebSite.NewUserName() + "@example.com";
        site.Get("PasswordRecovery.aspx");
        Assert.Contains("Email Address Not Registered or Found", site.Post("txtEmail", email, "Button1", "Send"));
        // An unknown address gets its own message and no mail.
        Assert.Empty(MailsTo(email));
    }

    [Fact]
    public void ContactStoresTheFeedbackAndMailsTheAdmin()
    {
        string user;
        WebSite site = WebSite.NewUser(Password, out user);
        string description = "The chart of " + user + " does not load", email = user + "@example.com";
        site.Get("Contact Us.aspx");
        site.Post("DropDownListCategory", "Technical Problem", "txtDescription", description, "txtEmail", email, "ButtonSubmit", "Submit");
        // Exactly one thank-you alert must appear in the page.
        Assert.Single(Regex.Matches(site.Html, "alert\\('Thank you for your feedback'\\)"));

        Assert.Equal("Technical Problem", TestDatabase.Scalar("SELECT Type FROM Feedback WHERE Username=@u AND Description=@d AND Email=@e",
            "@u", user, "@d", description, "@e", email));
        // The admin mailbox collects every run's feedback, so the message is picked by its unique
        // description rather than expected alone.
        string mail = Assert.Single(MailsTo("admin@contact.example"), m => m.Contains(description));
        Assert.Contains("Subject: Technical Problem", mail);
        // Carriage returns are dropped before matching, so the end-of-line check holds whether the
        // mail uses CRLF or LF.
        Assert.Contains("Catergory: Technical Problem\n", mail.Replace("\r", ""));
        Assert.Contains("Description: " + description + "\n", mail.Replace("\r", ""));
        Assert.Contains("Email: " + email, mail);
    }

    [Fact]
    public void ReferralMailsEachAddressTheUsersReferralCode()
    {
        string user;
        WebSite site = WebSite.NewUser(Password, out user);
        string code = (string)TestDatabase.Scalar("SELECT ReferalCode FROM [User] WHERE UserName=@u", "@u", user);
        // Both addresses contain the user name, so each one gets exactly one mail.
        string[] friends = { "f1" + user + "@example.com", "f2" + user + "@example.com" };
        site.Get("Referal.aspx");
        // The addresses are separated by a comma and a space in one text box.
        site.Post("Email_TextBox", friends[0] + ", " + friends[1], "Button1", "Send Invitations");

        foreach (string friend in friends)
        {
            Assert.Contains("<FONT COLOR='green'>'" + friend + "' sent successfully.", site.Html);
            string mail = Assert.Single(MailsTo(friend));
            Assert.Contains("Subject: Referal from Test ( Player ) - Join me At Stock Market Simulation", mail);
            Assert.Contains("enter my referal code:'" + code + "'", mail);
        }
    }

    [Fact]
    public void ReferralListsRefusedAddressesAsSentUnsuccessfully()
    {
        string user;
        WebSite site = WebSite.NewUser(Password, out user);
        string good = "f1" + user + "@example.com", noAt = "f2" + user;
        site.Get("Referal.aspx");
        // The address without an @ comes first and has no space after the comma. This checks that
        // a refused address doesn't stop the next one from being sent.
        site.Post("Email_TextBox", noAt + "," + good, "Button1", "Send Invitations");

        Assert.Contains("<FONT COLOR='red'>'" + noAt + "' sent unsuccessfully.", site.Html);
        Assert.Contains("<FONT COLOR='green'>'" + good + "' sent successfully.", site.Html);
        Assert.Single(MailsTo(good));
    }

    // Expanding a node in the browser populates it through a callback: categories, then questions, then the answer.
    [Fact]
    public void FaqTreeShowsCategoriesThenQuestionsThenAnswers()
    {
        WebSite site = new WebSite();
        // Each expansion reloads the page and then posts a tree callback with the control's id and
        // an argument whose first field is the node's index path and whose second is its text. The
        // answer is the HTML of that node's children.
        Func<string, string> expand = argument =>
        {
            site.Get("FAQ.aspx");
            return site.Post("__CALLBACKID", "ctl00$MainContent$TreeView1", "__CALLBACKPARAM", argument);
        };
        // The categories are not in the first page; they arrive only through the callback.
        Assert.DoesNotContain(">Trading<", site.Get("FAQ.aspx"));

        string categories = expand("0|FAQ|||");
        Assert.Contains(">Getting Started</a>", categories);
        Assert.Contains(">Trading</a>", categories);
        Assert.Contains(">My Account</a>", categories);

        string questions = expand("0_1|Trading|||");
        Assert.Contains(">How do I buy shares?</span>", questions);
        // Expanding one category returns only its own questions.
        Assert.DoesNotContain("What is Community Forex?", questions);

        Assert.Contains(">Choose a share on the Buy/Sell page", expand("0_1_0|How do I buy shares?|||"));
    }

    [Fact]
    public void FaqSearchExpandsTheMatchingQuestions()
    {
        WebSite site = new WebSite();
        site.Get("FAQ.aspx");
        // The term is in capitals, yet it finds a lowercase question. The matching node comes back
        // expanded with its answer, while the other questions stay collapsed.
        site.Post("txtSearchString", "LEADERSHIP", "Button1", "Search");

        Assert.Contains("alt=\"Collapse How is the leadership board ranked?\"", site.Html);
        Assert.Contains(">By net worth: your cash plus the value", site.Html);
        Assert.Contains("alt=\"Expand How do I buy shares?\"", site.Html);
        Assert.Contains("alt=\"Expand What is Community Forex?\"", site.Html);
    }
}

/*
 * Exercises registration, log-in, lockout, password expiry and change, the admin settings page and
 * the profile pages end to end. It drives the pages through a WebSite client and checks each
 * outcome in the returned text and directly in the database through TestDatabase.Scalar. Each test
 * makes fresh users with WebSite.NewUserName so rows left by earlier runs don't collide. Setting
 * values such as the initial amount, the referral bonus and MaxPasswordTry are read back from
 * GlobalSetting rather than written into the tests. The one test that edits a shared setting
 * restores it in a finally block, so later tests keep the usual password rules.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

public class AccountTests
{
    /// <summary>
    /// Passes each rule that RegisterRefusesEachPasswordRule checks under the default settings:
    /// nine characters, an uppercase letter, lowercase letters and one special character. The other
    /// tests rely on it being accepted.
    /// </summary>
    private const string Password = "Secret#1x";

    [Fact]
    public void RegisterGivesTheInitialAmountAndTheReferrerItsBonus()
    {
        WebSite site = new WebSite();
        string referrer = WebSite.NewUserName(), user = WebSite.NewUserName();
        site.Register(referrer, Password);
        // The referrer's code is read from the database rather than from the page so that the
        // second registration can quote it. The balance is taken before that registration so the
        // bonus can be measured as a difference.
        string code = (string)TestDatabase.Scalar("SELECT ReferalCode FROM [User] WHERE UserName=@u", "@u", referrer);
        double before = Convert.ToDouble(TestDatabase.Scalar("SELECT AccountAmount FROM [User] WHERE UserName=@u", "@u", referrer));

        Assert.Contains("User Account Register Successful.", site.Register(user, Password, null, code));

        Assert.Equal(Convert.ToDouble(TestDatabase.Scalar("SELECT Initialamount FROM GlobalSetting")),
            Convert.ToDouble(TestDatabase.Scalar("SELECT AccountAmount FROM [User] WHERE UserName=@u", "@u", user)));
        // Example: if the referrer held 1000 and ReferalAmount is 50, the referrer must now hold
        // 1050. A fresh referrer name keeps any other credit from landing on this account in
        // between.
        Assert.Equal(before + Convert.ToDouble(TestDatabase.Scalar("SELECT ReferalAmount FROM GlobalSetting")),
            Convert.ToDouble(TestDatabase.Scalar("SELECT AccountAmount FROM [User] WHERE UserName=@u", "@u", referrer)));
        // A new account starts with exactly one password-history row, which the recent-password
        // check in ChangePassword... later compares against.
        Assert.Equal(1, Convert.ToInt32(TestDatabase.Scalar("SELECT COUNT(*) FROM PasswordHistory WHERE userName=@u", "@u", user)));
        // the same password of two users is stored as two different hashes
        Assert.NotEqual(TestDatabase.Scalar("SELECT Hash FROM [User] WHERE UserName=@u", "@u", referrer),
            TestDatabase.Scalar("SELECT Hash FROM [User] WHERE UserName=@u", "@u", user));
        // Re-registering a taken name is refused. The next call uses a fresh name with the first
        // user's address to reach the email-uniqueness check, because the tests expect
        // registration to give each user an address built from the user name.
        Assert.Contains("Username Not Available", site.Register(user, Password));
        Assert.Contains("Email already used", site.Register(WebSite.NewUserName(), Password, user + "@example.com"));
    }

    [Fact]
    public void RegisterRefusesEachPasswordRule()
    {
        WebSite site = new WebSite();
        // Each password breaks exactly one rule, so its message isolates that rule: too short, no
        // uppercase, no lowercase, no special character. Each call uses a fresh name so 'Username
        // Not Available' can't be the answer instead.
        Assert.Contains("Password length needs to be 8", site.Register(WebSite.NewUserName(), "Ab#1"));
        Assert.Contains("Password needs to contain 1 uppercase characters.", site.Register(WebSite.NewUserName(), "secret#1x"));
        Assert.Contains("Password needs to contain 1 lowercase characters.", site.Register(WebSite.NewUserName(), "SECRET#1X"));
        Assert.Contains("Password needs to contain 1 special characters.", site.Register(WebSite.NewUserName(), "Secret11x"));
    }

    [Fact]
    public void LogInLeadsToTheHomePageAndLogOutBackToLogIn()
    {
        string user;
        // The test relies on NewUser leaving the client logged in, which the URL check then
        // confirms.
        WebSite site = WebSite.NewUser(Password, out user);
        Assert.EndsWith("/Default.aspx", site.Url);
        Assert.NotNull(TestDatabase.Scalar("SELECT LastLoginDate FROM [User] WHERE UserName=@u", "@u", user));

        site.PostBackLink("Logout");
        Assert.EndsWith("/Login.aspx", site.Url);
        // After logout, a protected page shows the login control instead of the profile.
        site.Get("UserProfile.aspx");
        Assert.Contains("Login1", site.Html);
    }

    [Fact]
    public void LogInRefusesAWrongPasswordAndLocksTheAccountAfterMaxPasswordTry()
    {
        WebSite site = new WebSite();
        string user = WebSite.NewUserName();
        site.Register(user, Password);
        // Example with a MaxPasswordTry of 3: the first wrong try gives the plain message, the
        // loop makes try 2, try 3 warns that it is the last, and try 4 locks the account.
        int tries = Convert.ToInt32(TestDatabase.Scalar("SELECT MaxPasswordTry FROM GlobalSetting"));
        Assert.Contains("Password is incorrect, Please try again.", site.LogIn(user, "Wrong#123"));
        for (int i = 2; i < tries; i++) site.LogIn(user, "Wrong#123");
        Assert.Contains("This is your last try before your account is locked out", site.LogIn(user, "Wrong#123"));
        Assert.Contains("Your account is locked", site.LogIn(user, "Wrong#123"));
        Assert.Contains("PasswordRecovery.aspx", site.Html);

        // Once the account is locked, even the correct password is refused. A fresh client gets a
        // separate message for an unknown name.
        Assert.Contains("Account is locked", site.LogIn(user, Password));
        Assert.Contains("Username not found", new WebSite().LogIn(WebSite.NewUserName(), Password));

        // the tries are counted for the account, not for the page: reloading it between them changes nothing
        string other = WebSite.NewUserName();
        site.Register(other, Password);
        // Every attempt comes from a new WebSite, so no page or session state can carry the count.
        // tries+1 attempts must still lock the account.
        for (int i = 0; i <= tries; i++) new WebSite().LogIn(other, "Wrong#123");
        Assert.Contains("Account is locked", new WebSite().LogIn(other, Password));
    }

    [Fact]
    public void LogInWithAnExpiredPasswordLeadsToChangePassword()
    {
        WebSite site = new WebSite();
        string user = WebSite.NewUserName();
        site.Register(user, Password);
        // Moving the last login 400 days back makes the password count as expired. The login
        // answer must send the browser to the change page by script, and that page must then
        // render its form.
        TestDatabase.Scalar("UPDATE [User] SET LastLoginDate=@d WHERE UserName=@u", "@d", DateTime.Now.AddDays(-400), "@u", user);
        Assert.Contains("window.location.href='Change Password.aspx'", site.LogIn(user, Password));
        Assert.Contains("CurrentPassword", site.Get("Change Password.aspx"));
    }

    [Fact]
    public void AdminLogsInToGlobalSettingsAndTheSettingTakesEffect()
    {
        WebSite site = new WebSite();
        // The result of Register isn't checked, so the test also runs when the admin account
        // already exists from an earlier run, as long as its password matches.
        site.Register("admin", "Admin#123");
        site.LogIn("admin", "Admin#123");
        // The admin lands on the settings page instead of the home page, and the admin's profile
        // links to it.
        Assert.EndsWith("/GlobalSetting.aspx", site.Url);
        site.Get("UserProfile.aspx");
        Assert.Contains("GlobalSetting.aspx", site.Html);

        site.Get("GlobalSetting.aspx");
        site.PostBackLink("Edit");
        // The edit row's input has a server-generated name, so it is scraped from the HTML that
        // follows the label text. Singleline lets the lazy match cross line breaks.
        string field = Regex.Match(site.Html, "Minimum Special Characters.*?<input[^>]*name=\"([^\"]*)\"", RegexOptions.Singleline).Groups[1].Value;
        // The finally block resets MinSpecialChar to 1 even when an assertion fails, so later
        // tests keep the rule that Password satisfies.
        try
        {
            site.PostBackLink("Update", field, "2");
            Assert.Equal(2, Convert.ToInt32(TestDatabase.Scalar("SELECT MinSpecialChar FROM GlobalSetting")));
            // With two special characters required, Password, which has one, is now refused. This
            // shows the setting takes effect at registration.
            Assert.Contains("Password needs to contain 2 special characters.", new WebSite().Register(WebSite.NewUserName(), Password));
        }
        finally
        {
            TestDatabase.Scalar("UPDATE GlobalSetting SET MinSpecialChar=1");
        }
    }

    [Fact]
    public void ChangePasswordRefusesTheCurrentOnesMistakesAndARecentPassword()
    {
        string user;
        WebSite site = WebSite.NewUser(Password, out user);
        site.Get("Change Password.aspx");
        // Each post carries all three fields and the submit button. A wrong current password and
        // then a too-short new one are refused before the valid change succeeds.
        Assert.Contains("Wrong password", site.Post("CurrentPassword", "Wrong#123", "NewPassword", "Other#2y", "ConfirmPassword", "Other#2y", "btnSubmit", "Change Password"));
        Assert.Contains("Password length needs to be 8", site.Post("CurrentPassword", Password, "NewPassword", "Ot#2y", "ConfirmPassword", "Ot#2y", "btnSubmit", "Change Password"));
        Assert.Contains("Password Successfully Change.", site.Post("CurrentPassword", Password, "NewPassword", "Other#2y", "ConfirmPassword", "Other#2y", "btnSubmit", "Change Password"));
        site.Get("Change Password.aspx");
        // Switching back to the first password is refused because it is among the recent ones. The
        // form is loaded again before this post.
        Assert.Contains("Cannot use last 3 passwords", site.Post("CurrentPassword", "Other#2y", "NewPassword", Password, "ConfirmPassword", Password, "btnSubmit", "Change Password"));

        // A separate client logs in with the new password, showing the change reached the stored
        // credentials.
        WebSite again = new WebSite();
        again.LogIn(user, "Other#2y");
        Assert.EndsWith("/Default.aspx", again.Url);
    }

    [Fact]
    public void ProfileShowsTheUserAndUpdateKeepsEmailsUnique()
    {
        string user, other;
        WebSite site = WebSite.NewUser(Password, out user);
        // The second user gives an address that is already taken, for the uniqueness check on
        // update.
        new WebSite().Register(other = WebSite.NewUserName(), Password);
        site.Get("UserProfile.aspx");
        Assert.Contains(user + "@example.com", site.Html);
        Assert.Contains((string)TestDatabase.Scalar("SELECT ReferalCode FROM [User] WHERE UserName=@u", "@u", user), site.Html);
        Assert.DoesNotContain("GlobalSetting.aspx", site.Html);

        site.Get("Update_UserProfile.aspx");
        // Updating to another user's address is refused. A new address with a company then
        // succeeds, and the profile must show both.
        Assert.Contains("Email already used", site.Post("TextBoxEmail", other + "@example.com", "Button1", "Update"));
        Assert.Contains("Updated Profile Record Successful.", site.Post("TextBoxEmail", user + "@mail.example.com", "TextBoxCompany", "Community", "Button1", "Update"));
        site.Get("UserProfile.aspx");
        Assert.Contains(user + "@mail.example.com", site.Html);
        Assert.Contains("Community", site.Html);
    }
}

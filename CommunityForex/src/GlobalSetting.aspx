<%@ Page Title="Global Settings" Language="C#" MasterPageFile="~/Site.master" CodeBehind="GlobalSetting.aspx.cs" Inherits="GlobalSettingaspx" %>
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Global Settings</h2>
    <asp:DetailsView ID="DetailsViewGlobalSetting" runat="server" DataSourceID="SqlDataSourceGlobalSetting" DataKeyNames="ID"
        AutoGenerateRows="false" AutoGenerateEditButton="true">
        <Fields>
            <asp:BoundField DataField="PasswordLength" HeaderText="Minimum Password Length" />
            <asp:BoundField DataField="MinUpperChar" HeaderText="Minimum Uppercase Characters" />
            <asp:BoundField DataField="MinLowerChar" HeaderText="Minimum Lowercase Characters" />
            <asp:BoundField DataField="MinSpecialChar" HeaderText="Minimum Special Characters" />
            <asp:BoundField DataField="MaxPasswordTry" HeaderText="Log In Tries Before Lock" />
            <asp:BoundField DataField="MinPastPassword" HeaderText="Past Passwords Not Reused" />
            <asp:BoundField DataField="PasswordExpiryDays" HeaderText="Password Expiry (days)" />
            <asp:BoundField DataField="Initialamount" HeaderText="Initial Amount" />
            <asp:BoundField DataField="ReferalAmount" HeaderText="Referral Amount" />
        </Fields>
    </asp:DetailsView>
    <asp:SqlDataSource ID="SqlDataSourceGlobalSetting" runat="server" ConnectionString="<%$ ConnectionStrings:stockmarketConnectionString %>"
        SelectCommand="SELECT ID, PasswordLength, MinUpperChar, MinLowerChar, MinSpecialChar, MaxPasswordTry, MinPastPassword, PasswordExpiryDays, Initialamount, ReferalAmount FROM GlobalSetting"
        UpdateCommand="UPDATE GlobalSetting SET PasswordLength=@PasswordLength, MinUpperChar=@MinUpperChar, MinLowerChar=@MinLowerChar, MinSpecialChar=@MinSpecialChar, MaxPasswordTry=@MaxPasswordTry, MinPastPassword=@MinPastPassword, PasswordExpiryDays=@PasswordExpiryDays, Initialamount=@Initialamount, ReferalAmount=@ReferalAmount WHERE ID=@ID" />
</asp:Content>

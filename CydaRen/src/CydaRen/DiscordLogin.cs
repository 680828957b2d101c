using System;
using System.Drawing;
using System.Windows.Forms;

namespace CydaRen
{
/// <summary>
/// The account dialog: the Discord sign-in page is opened in the browser, and the code it gives is
/// pasted here and handed to the launcher.
/// </summary>
internal sealed class DiscordLogin:Form{
    internal DiscordLogin(Action<string> sendRefresh,Func<bool> canSend){
        this.sendRefresh=sendRefresh;this.canSend=canSend;
        Text="Compte Discord Pelraren";FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
        ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;AutoScaleMode=AutoScaleMode.None;
        ClientSize=new Size(440,214);BackColor=Color.FromArgb(13,22,29);ForeColor=Color.FromArgb(216,229,237);
        Label help=new Label{Text="Connecte-toi avec Discord dans ton navigateur, puis colle ici le code affiché par la page.",
            AutoSize=false,Bounds=new Rectangle(20,16,400,40),Font=new Font("Segoe UI",9)};
        ArenaOptions.SlateButton open=new ArenaOptions.SlateButton{Text="SE CONNECTER AVEC DISCORD",Bounds=new Rectangle(20,62,400,36)};
        code.Bounds=new Rectangle(20,112,400,26);code.Font=new Font("Segoe UI",10);code.AccessibleName="Code Discord";
        ArenaOptions.SlateButton validate=new ArenaOptions.SlateButton{Text="VALIDER",Bounds=new Rectangle(20,160,190,36)};
        ArenaOptions.SlateButton cancel=new ArenaOptions.SlateButton{Text="ANNULER",Bounds=new Rectangle(230,160,190,36)};
        open.Click+=delegate{
            string url=SignInUrl();
            if(!DiscordAuth.Open(url))MessageBox.Show("Ouvre ce lien dans ton navigateur : "+url,"Discord Pelraren");
        };
        validate.Click+=delegate{string refused=Submit(code.Text);if(refused!=null)MessageBox.Show(refused,"Discord Pelraren");};
        cancel.Click+=delegate{Close();};
        Controls.AddRange(new Control[]{help,open,code,validate,cancel});AcceptButton=validate;
    }
    /// <summary>
    /// The sign-in page of the server named by authBaseUrl in the launcher's configuration.
    /// </summary>
    internal static string SignInUrl(){
        return new Uri(ArenaOptions.AuthBase(AppDomain.CurrentDomain.BaseDirectory),"/auth/discord").AbsoluteUri;
    }
    /// <summary>
    /// Hands the code to the launcher and closes the dialog, or returns the message that says why
    /// nothing was sent.
    /// </summary>
    internal string Submit(string refresh){
        refresh=(refresh??"").Trim();
        if(refresh.Length==0)return "Colle le code donné par la page Discord.";
        if(!canSend())return "Ferme Skyrim et garde Pelraren ouvert pour changer de compte Discord.";
        try{sendRefresh(refresh);}
        catch(InvalidOperationException){return "Pelraren n’a pas pu recevoir ce compte. Relance le launcher puis réessaie.";}
        DialogResult=DialogResult.OK;
        return null;
    }
    private readonly Action<string> sendRefresh;private readonly Func<bool> canSend;private readonly TextBox code=new TextBox();
}
}

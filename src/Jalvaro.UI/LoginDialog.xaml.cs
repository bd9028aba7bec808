using Jalvaro.Security;
using System;
using System.Runtime.CompilerServices;

namespace Jalvaro.UI
{
	public class LoginDialogSettings
	{
		public string Username;
		public string Server;
		public string Password;

		private LoginDialogSettings() 
		{
		}

		/// <summary>
		/// The DN is cached even when uiConfig is null, so the certificate dialog has it anyway.
		/// </summary>
		public LoginDialogSettings(ItemContainer uiConfig, string certDN)
		{
			//Cache the certificate DN.
			CertifcateDialog.DN = certDN;

			if(uiConfig != null)
			{
				Server = uiConfig.Get(LoginDialog.WMS_SERVER, null);
				Username = uiConfig.Get(LoginDialog.WMS_USERNAME, null);

				//Caching functionality
				if(string.IsNullOrEmpty(Username))
				{
					// With no saved user name, the last one entered is used.
					Username = LoginDialog.LastUsername;
				}

				//Get the encrypted password.
				Password = uiConfig.Get(LoginDialog.WMS_PASSWORD, null);

				// A stored password is decrypted with the user certificate; without one it cannot be
				// read and is cleared below, so the ciphertext never prefills the form.
				if(!string.IsNullOrEmpty(Password) && CertifcateDialog.UserCertificate != null)
				{
					try 
					{
						//Decrypt using the user's certificate.
						Password = Encryption.Decrypt(Password, CertifcateDialog.UserCertificate);
					}
					catch(Exception e)
					{
						// On a failed decrypt the password becomes empty, so the ciphertext never
						// prefills the form.
						Password = "";
						Log.Instance.Error(e, "Unable to decrypt password. Likely, the entry does not exist in the configuration.");
					}
				}
				else if(!string.IsNullOrEmpty(Password))
				{
					Password = "";
				}
			}
		}
	}
}

/*
 * Serves a named secret as provider content: Read asks the client for it once, passing the stored
 * roles and environment, and returns it as a credential or a plain value, while writing is
 * refused.
 */
using System.Collections;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Provider;

namespace PowerShellUniversal
{
    public class SecretReaderWriter : IContentWriter, IContentReader
    {
        private string name;
        private IClient client;
        private string[] _roles;
        private string _environment;
        /// <summary>
        /// Set by the first Read; Seek never clears it, so each instance fetches the secret only
        /// once.
        /// </summary>
        private bool _done;

        public SecretReaderWriter(string name, IClient client, string[] roles, string environment)
        {
            this.name = name;
            this.client = client;
            this._roles = roles;
            _environment = environment;
        }
        /// <summary>
        /// Close and Dispose have nothing to release.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The readCount is ignored: the first call returns the whole secret as one item, or null when
        /// it is missing; later calls return an empty list.
        /// </summary>
        public IList Read(long readCount)
        {
            if (_done)
            {
                return new ArrayList();
            }
            _done = true;

            var secret = client.GetSecret(new SecretRequest { Name = name, Roles = _roles, Environment = _environment }).ToResult();

            if (secret != null)
            {
                // An empty user name means a plain secret, returned as stored; otherwise the
                // password is turned into a SecureString inside a PSCredential.
                if (string.IsNullOrEmpty(secret.UserName))
                {
                    return new ArrayList { secret.Secret };
                }

                var credential = new PSCredential(secret.UserName, secret.Password.ToSecureString());

                return new ArrayList { credential };
            }

            return null;
        }

        public void Seek(long offset, SeekOrigin origin)
        {
        }

        public IList Write(IList content)
        {
            // Secrets cannot be written through this content stream.
            throw new System.NotSupportedException();
        }
    }
}

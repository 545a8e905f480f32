// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): IEncodeable, user identity tokens, IUserIdentity/UserIdentity, UserTokenPolicy. Plain in-process behaviour.
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua
{
    public partial interface IEncodeable
    {
        bool IsEqual(IEncodeable encodeable);
    }

    public partial class UserIdentityToken : IEncodeable
    {
        public string PolicyId { get; set; }

        public virtual bool IsEqual(IEncodeable encodeable) =>
            ReferenceEquals(this, encodeable) || (encodeable is UserIdentityToken t && t.GetType() == GetType() && t.PolicyId == PolicyId);
    }

    public partial class AnonymousIdentityToken : UserIdentityToken { }

    public partial class UserNameIdentityToken : UserIdentityToken
    {
        public string UserName { get; set; }
        public string DecryptedPassword { get; set; }

        /// <summary>
        /// Equality here compares UserName and the plain DecryptedPassword, unlike the SDK's
        /// generated IsEqual, which compares the encoded fields such as the encrypted Password and
        /// leaves DecryptedPassword out.
        /// </summary>
        public override bool IsEqual(IEncodeable encodeable) =>
            base.IsEqual(encodeable) && encodeable is UserNameIdentityToken t && t.UserName == UserName && t.DecryptedPassword == DecryptedPassword;
    }

    public partial class X509IdentityToken : UserIdentityToken
    {
        public X509Certificate2 Certificate { get; set; }

        public override bool IsEqual(IEncodeable encodeable) =>
            base.IsEqual(encodeable) && encodeable is X509IdentityToken t && t.Certificate?.Thumbprint == Certificate?.Thumbprint;
    }

    public partial interface IUserIdentity
    {
        string DisplayName { get; }
        UserTokenType TokenType { get; }
        UserIdentityToken GetIdentityToken();
    }

    public partial class UserIdentity : IUserIdentity
    {
        readonly UserIdentityToken m_token;

        public UserIdentity() : this(new AnonymousIdentityToken()) { }
        public UserIdentity(string username, string password) : this(new UserNameIdentityToken { UserName = username, DecryptedPassword = password }) { }
        public UserIdentity(UserNameIdentityToken token) : this((UserIdentityToken)token) { }
        public UserIdentity(X509IdentityToken token) : this((UserIdentityToken)token) { }

        public UserIdentity(UserIdentityToken token)
        {
            m_token = token ?? new AnonymousIdentityToken();
            switch (m_token)
            {
                case UserNameIdentityToken u: TokenType = UserTokenType.UserName; DisplayName = u.UserName; break;
                case X509IdentityToken x: TokenType = UserTokenType.Certificate; DisplayName = x.Certificate?.Subject; break;
                default: TokenType = UserTokenType.Anonymous; DisplayName = "Anonymous"; break;
            }
        }

        public string DisplayName { get; }
        public UserTokenType TokenType { get; }
        public NodeIdCollection GrantedRoleIds { get; } = new NodeIdCollection();

        public UserIdentityToken GetIdentityToken() => m_token;
    }

    public partial class UserTokenPolicy
    {
        public UserTokenPolicy() { }
        public UserTokenPolicy(UserTokenType tokenType) { TokenType = tokenType; }

        public string PolicyId { get; set; }
        public UserTokenType TokenType { get; set; }
        public string SecurityPolicyUri { get; set; }
    }

    public partial class UserTokenPolicyCollection : List<UserTokenPolicy>
    {
        public UserTokenPolicyCollection() { }
        public UserTokenPolicyCollection(int capacity) : base(capacity) { }
        public UserTokenPolicyCollection(IEnumerable<UserTokenPolicy> collection) : base(collection) { }
    }
}

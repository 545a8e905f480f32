// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua.Server): Session, SessionManager, Subscription, SubscriptionManager, their interfaces and events, SystemConfigurationIdentity. Plain in-process behaviour, no network transport.
namespace Opc.Ua.Server
{
    public enum SessionEventReason
    {
        Created, Impersonating, Activated, Closing, ChannelKeepAlive,
    }

    public delegate void SessionEventHandler(Session session, SessionEventReason reason);

    public delegate void ImpersonateEventHandler(Session session, ImpersonateEventArgs args);

    public partial class ImpersonateEventArgs : EventArgs
    {
        public ImpersonateEventArgs(UserIdentityToken newIdentity) { NewIdentity = newIdentity; }

        public UserIdentityToken NewIdentity { get; }
        public IUserIdentity Identity { get; set; }
    }

    public interface ISessionManager
    {
        IList<Session> GetSessions();
    }

    public interface ISubscriptionManager
    {
        IList<Subscription> GetSubscriptions();
    }

    /// <summary>A client session; keeps the browse continuation points handed to its client.</summary>
    public partial class Session
    {
        private readonly Dictionary<Guid, ContinuationPoint> m_continuationPoints = new();

        public Session(NodeId id, ApplicationDescription clientDescription)
        {
            Id = id;
            SessionDiagnostics = new SessionDiagnosticsDataType { ClientDescription = clientDescription };
        }

        public NodeId Id { get; }
        public SessionDiagnosticsDataType SessionDiagnostics { get; }
        public IUserIdentity Identity { get; internal set; }

        public void SaveContinuationPoint(ContinuationPoint continuationPoint)
        {
            lock (m_continuationPoints) m_continuationPoints[continuationPoint.Id] = continuationPoint;
        }

        public ContinuationPoint RestoreContinuationPoint(byte[] continuationPoint)
        {
            if (continuationPoint == null || continuationPoint.Length != 16) return null;
            lock (m_continuationPoints) return m_continuationPoints.Remove(new Guid(continuationPoint), out ContinuationPoint cp) ? cp : null;
        }

        public override string ToString() => $"Session {Id}";
    }

    /// <summary>Creates, activates and closes sessions in process, raising the SDK's session events.</summary>
    public partial class SessionManager : ISessionManager
    {
        private readonly List<Session> m_sessions = new();

        /// <summary>
        /// Ignores both arguments, so no session count or timeout limits apply here. The SDK's
        /// SessionManager reads those limits from the configuration.
        /// </summary>
        public SessionManager(IServerInternal server, ApplicationConfiguration configuration) { }

        public event ImpersonateEventHandler ImpersonateUser;
        public event SessionEventHandler SessionActivated;
        public event SessionEventHandler SessionClosing;

        public IList<Session> GetSessions()
        {
            lock (m_sessions) return m_sessions.ToList();
        }

        public Session CreateSession(ApplicationDescription clientDescription)
        {
            var session = new Session(new NodeId(Guid.NewGuid(), 1), clientDescription);
            lock (m_sessions) m_sessions.Add(session);
            return session;
        }

        /// <summary>ImpersonateUser handlers turn the token into the session's identity; a handler's exception rejects the activation.</summary>
        public void ActivateSession(Session session, UserIdentityToken identityToken)
        {
            var args = new ImpersonateEventArgs(identityToken);
            ImpersonateUser?.Invoke(session, args);
            session.Identity = args.Identity;
            SessionActivated?.Invoke(session, SessionEventReason.Activated);
        }

        /// <summary>The session is no longer listed when SessionClosing is raised.</summary>
        public void CloseSession(Session session)
        {
            lock (m_sessions) m_sessions.Remove(session);
            SessionClosing?.Invoke(session, SessionEventReason.Closing);
        }
    }

    public partial class Subscription
    {
        public Subscription(uint id, Session session)
        {
            Id = id;
            Session = session;
        }

        public uint Id { get; }
        public Session Session { get; }
    }

    public partial class SubscriptionManager : ISubscriptionManager
    {
        private readonly List<Subscription> m_subscriptions = new();
        private long m_lastSubscriptionId;

        /// <summary>
        /// Ignores both arguments, so no subscription count or publishing interval limits apply
        /// here. The SDK's SubscriptionManager takes those limits from the configuration.
        /// </summary>
        public SubscriptionManager(IServerInternal server, ApplicationConfiguration configuration) { }

        public IList<Subscription> GetSubscriptions()
        {
            lock (m_subscriptions) return m_subscriptions.ToList();
        }

        public Subscription CreateSubscription(Session session)
        {
            var subscription = new Subscription(Utils.IncrementIdentifier(ref m_lastSubscriptionId), session);
            lock (m_subscriptions) m_subscriptions.Add(subscription);
            return subscription;
        }

        internal void DeleteSubscription(uint id)
        {
            lock (m_subscriptions) m_subscriptions.RemoveAll(s => s.Id == id);
        }
    }

    /// <summary>Wraps an identity with its own list of granted roles.</summary>
    public partial class SystemConfigurationIdentity : IUserIdentity
    {
        private readonly IUserIdentity m_identity;

        public SystemConfigurationIdentity(IUserIdentity identity)
        {
            m_identity = identity ?? throw new ArgumentNullException(nameof(identity));
        }

        public string DisplayName => m_identity.DisplayName;
        public UserTokenType TokenType => m_identity.TokenType;
        public NodeIdCollection GrantedRoleIds { get; } = new NodeIdCollection();

        public UserIdentityToken GetIdentityToken() => m_identity.GetIdentityToken();
    }
}

/*
 * Wraps another IGAuthorizationProvider and caches its answers in the process-wide
 * MemoryCache.Default under keys of the form group#key. Profile lists, profiles and web-service
 * logins are stored on a miss and served from the cache afterwards. Sessions are cached by
 * OpenSession, and Authorize reuses one only after VerifySession accepts it. When
 * AuthCacheLockdown is positive, a fresh grant sets a short-lived lock entry that caching the
 * session clears, and other requests for the same key poll until it is gone. All other calls pass
 * straight through.
 */
using Telvovio.General.ApplicationInterface;
using System;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading;
using GCommon = Telvovio.General.ApplicationClient.GCommon;

namespace Telvovio.General.WcfService
{
    internal class GWcfServiceAutorizationProvider : IGObject, IGAuthorizationProvider
    {
        #region Nested classes

        /// <summary>
        /// Holds the nine out values of GetProfile, so one cache entry can restore them all.
        /// </summary>
        private class GetProfileItems
        {
            public GCommon.DatabaseType DatabaseType;
            public string Database;
            public string DataSource;
            public string Description;
            public GCommon.AuthenticationMode AuthenticationMode;
            public GCommon.ProviderType ProviderType;
            public bool UseUnicode;
            public bool IsAzure;
            public string ProviderName;
        }

        /// <summary>
        /// Holds the four out values of AuthenticateWebService for one cache entry.
        /// </summary>
        private class AuthenticateWebServiceItems
        {
            public string Login;
            public string Pdb;
            public string IxsExt;
            public string IxsIns;
        }

        #endregion

        #region Private constants

        /// <summary>
        /// Group names form the first part of each cache key, which keeps the different entry kinds
        /// apart.
        /// </summary>
        private const string m_csGetAvailableProfiles = "GetAvailableProfiles";
        private const string m_csGetProfile = "GetProfile";
        private const string m_csAuthorize = "Authorize";
        private const string m_csAuthenticateWebService = "AuthenticateWebService";
        private const string m_csProfiles = "Profiles";
        private const string m_csAuthorizeLock = "AuthorizeLock";

        /// <summary>
        /// Cache expiration is in minutes, accepted from 1 to 1440 with a default of 5. Lock
        /// expiration is in seconds, capped at 60, and its default of 0 turns locking off.
        /// </summary>
        private const int m_cnDefaultCacheExpiration = 5;
        private const int m_cnMaxCacheExpiration = 1440;
        private const int m_cnDefaultLockExpiration = 0;
        private const int m_cnMaxLockExpiration = 60;

        #endregion

        #region Private variables

        /// <summary>
        /// Static, so all instances serialize their cache access on one lock. m_coAuthorizeLock is
        /// only stored as the value of lock entries, and it must be non-null because SetCacheItem
        /// skips null items.
        /// </summary>
        private static readonly object m_coStaticLock = new object();
        private static readonly object m_coAuthorizeLock = new object();

        private readonly IGAuthorizationProvider m_oAuthorizationProvider;

        private GWcfServiceUserProcess m_oUserProcess;
        private CacheItemPolicy m_oCachePolicy;
        /// <summary>
        /// int.MinValue marks that the value has not been read yet.
        /// </summary>
        private int m_nLockExpiration = int.MinValue;
        /// <summary>
        /// Set by Authorize and read by OpenSession, so OpenSession must follow Authorize on the
        /// same instance.
        /// </summary>
        private bool m_bAuthorizationFromCache;

        #endregion

        protected IGAuthorizationProvider AuthorizationProvider => m_oAuthorizationProvider;

        /// <summary>
        /// Throws a GException while GWcfServiceUserProcess.Current is uninitialized. Once
        /// captured, the same object is returned without rechecking.
        /// </summary>
        protected GWcfServiceUserProcess UserProcess
        {
            get
            {
                // load user process
                if (m_oUserProcess == null)
                {
                    GWcfServiceUserProcess userProcess = GWcfServiceUserProcess.Current;
                    if (userProcess.IsInitialized)
                    {
                        m_oUserProcess = userProcess;
                    }
                    else
                    {
                        throw new GException(23200027, 23200019, ThisAssembly);
                    }
                }

                return m_oUserProcess;
            }
        }

        private CacheItemPolicy CachePolicy
        {
            get
            {
                if (m_oCachePolicy == null)
                {
                    SetCachePolicy();
                }

                return m_oCachePolicy;
            }
        }

        private int LockExpiration
        {
            get
            {
                // Read once from configuration. Values above 60 are cut to 60, while zero or
                // negative values stay as they are and turn locking off through UseAuthorizeLock;
                // for example, 90 becomes 60 and -5 stays -5.
                if (m_nLockExpiration == int.MinValue)
                {
                    m_nLockExpiration = UserProcess.Configuration.GetParameter(GApplicationCommon.AuthCacheLockdown, m_cnDefaultLockExpiration);
                    if (m_nLockExpiration > 0)
                    {
                        m_nLockExpiration = Math.Min(m_nLockExpiration, m_cnMaxLockExpiration);
                    }
                }

                return m_nLockExpiration;
            }
        }

        private bool UseAuthorizeLock => LockExpiration > 0;

        private static Assembly ThisAssembly => typeof(GWcfServiceAutorizationProvider).Assembly;

        public GWcfServiceAutorizationProvider(IGAuthorizationProvider authorizationProvider)
        {
            if (authorizationProvider == null)
            {
                throw new GArgumentNullException(23200028);
            }

            m_oAuthorizationProvider = authorizationProvider;
        }

        #region IGAuthorizationProvider implementation

        public string[] GetAvailableProfiles()
        {
            // All callers share the single entry GetAvailableProfiles#Profiles. A null answer is
            // not stored, so the wrapped provider is asked again next time.
            string[] availableProfiles = GetCacheItem<string[]>(m_csGetAvailableProfiles, m_csProfiles);
            if (availableProfiles == null)
            {
                availableProfiles = AuthorizationProvider.GetAvailableProfiles();
                SetCacheItem(m_csGetAvailableProfiles, m_csProfiles, availableProfiles);
            }

            return availableProfiles;
        }

        public void GetProfile(string profileName, out GCommon.DatabaseType databaseType, out string database, out string dataSource, out string description, out GCommon.AuthenticationMode authenticationMode, out GCommon.ProviderType providerType, out bool useUnicode, out bool isAzure, out string providerName)
        {
            // Keyed by profile name. A hit fills the out parameters from the stored fields without
            // calling the wrapped provider.
            GetProfileItems profileItems = GetCacheItem<GetProfileItems>(m_csGetProfile, profileName);
            if (profileItems == null)
            {
                AuthorizationProvider.GetProfile(profileName, out databaseType, out database, out dataSource, out description, out authenticationMode, out providerType, out useUnicode, out isAzure, out providerName);
                profileItems = new GetProfileItems();
                profileItems.DatabaseType = databaseType;
                profileItems.Database = database;
                profileItems.DataSource = dataSource;
                profileItems.Description = description;
                profileItems.AuthenticationMode = authenticationMode;
                profileItems.ProviderType = providerType;
                profileItems.UseUnicode = useUnicode;
                profileItems.IsAzure = isAzure;
                profileItems.ProviderName = providerName;
                SetCacheItem(m_csGetProfile, profileName, profileItems);
            }
            else
            {
                databaseType = profileItems.DatabaseType;
                database = profileItems.Database;
                dataSource = profileItems.DataSource;
                description = profileItems.Description;
                authenticationMode = profileItems.AuthenticationMode;
                providerType = profileItems.ProviderType;
                useUnicode = profileItems.UseUnicode;
                isAzure = profileItems.IsAzure;
                providerName = profileItems.ProviderName;
            }
        }

        public void SetProfile(string profileName, GCommon.DatabaseType databaseType, string database, string dataSource, string description, GCommon.AuthenticationMode authenticationMode, GCommon.ProviderType providerType, bool useUnicode, bool isAzure, string providerName)
        {
            // Passes straight through and leaves any cached GetProfile entry for the same name in
            // place.
            AuthorizationProvider.SetProfile(profileName, databaseType, database, dataSource, description, authenticationMode, providerType, useUnicode, isAzure, providerName);
        }

        /// <summary>
        /// A cached session counts only if the wrapped VerifySession accepts it for the current
        /// application and login. On a hit the method returns Granted with a one-element array and
        /// skips the wrapped Authorize. On a miss, sessionInfo comes from the wrapped call.
        /// </summary>
        public GCommon.AuthorizationResult Authorize(out IGSessionInfo[] sessionInfo)
        {
            GCommon.AuthorizationResult result = GCommon.AuthorizationResult.BadCredentials;

            // check cache
            IGSessionInfo cachedSessionInfo = GetCacheSessionInfo();
            if (cachedSessionInfo != null)
            {
                if (!VerifySession(UserProcess.ApplicationInfo, UserProcess.LoginInfo, cachedSessionInfo))
                {
                    cachedSessionInfo = null;
                }
            }

            // cache miss
            if (cachedSessionInfo == null)
            {
                result = AuthorizationProvider.Authorize(out sessionInfo);
                if (result == GCommon.AuthorizationResult.Granted && sessionInfo != null && sessionInfo.Length > 0 && !UserProcess.EndSession)
                {
                    // The session is cached in OpenSession, once the process has chosen it (by the request's ixsFun).
                    if (UseAuthorizeLock)
                    {
                        // For anonymous logins the key is built from the granted session's own
                        // ticket fields. The entry expires LockExpiration seconds from now, even
                        // if OpenSession never runs.
                        SetCacheItem(m_csAuthorizeLock, GetSessionKey(sessionInfo[0]), m_coAuthorizeLock, true);
                    }
                }

                m_bAuthorizationFromCache = false;
            }
            // cache hit
            else
            {
                sessionInfo = new IGSessionInfo[] { cachedSessionInfo };
                result = GCommon.AuthorizationResult.Granted;
                m_bAuthorizationFromCache = true;
            }

            return result;
        }

        /// <summary>
        /// After a cached authorization, the error code's DbValue is set to int.MaxValue around the
        /// wrapped OpenSession. In finally it is set back to the BaseValue read beforehand, even if
        /// OpenSession throws.
        /// </summary>
        public void OpenSession()
        {
            int cacheErrCode = 0;
            try
            {
                if (m_bAuthorizationFromCache)
                {
                    cacheErrCode = UserProcess.SessionInfo.ErrCode.BaseValue;
                    UserProcess.SessionInfo.ErrCode.DbValue = int.MaxValue;
                }

                AuthorizationProvider.OpenSession();

                // to avoid concurrency on another Wcf service instance set auth cache session here
                if (!m_bAuthorizationFromCache && (UseAuthorizeLock || !UserProcess.EndSession))
                {
                    // Skipped after a cached authorization. With locking on, it also runs for a
                    // session that is about to end, because SetCacheSessionInfo is what removes
                    // the lock entry.
                    SetCacheSessionInfo(new GSessionInfo(UserProcess.SessionInfo));
                }
            }
            finally
            {
                if (m_bAuthorizationFromCache)
                {
                    UserProcess.SessionInfo.ErrCode.DbValue = cacheErrCode;
                }
            }
        }

        public void CloseSession(bool keepSession)
        {
            if (!keepSession)
            {
                // Built without a session, so for anonymous logins the key comes from
                // LoginInfo.Ticket.
                string sessionKey = GetSessionKey();
                RemoveCacheItem(m_csAuthorize, sessionKey);
                if (UseAuthorizeLock)
                {
                    RemoveCacheItem(m_csAuthorizeLock, sessionKey);
                }
            }

            AuthorizationProvider.CloseSession(keepSession);
        }

        public void AuthenticateWebService(out string login, out string pdb, out string ixsExt, out string ixsIns)
        {
            // Cached per trimmed user name, as AuthenticateWebService#user.
            string user = UserProcess.LoginInfo.User.BaseValueTrimmed;
            AuthenticateWebServiceItems authenticateWebService = GetCacheItem<AuthenticateWebServiceItems>(m_csAuthenticateWebService, user);
            if (authenticateWebService == null)
            {
                AuthorizationProvider.AuthenticateWebService(out login, out pdb, out ixsExt, out ixsIns);
                authenticateWebService = new AuthenticateWebServiceItems();
                authenticateWebService.Login = login;
                authenticateWebService.Pdb = pdb;
                authenticateWebService.IxsExt = ixsExt;
                authenticateWebService.IxsIns = ixsIns;
                SetCacheItem(m_csAuthenticateWebService, user, authenticateWebService);
            }
            else
            {
                login = authenticateWebService.Login;
                pdb = authenticateWebService.Pdb;
                ixsExt = authenticateWebService.IxsExt;
                ixsIns = authenticateWebService.IxsIns;
            }
        }

        /// <summary>
        /// This call and the ones below reach the wrapped provider directly, with no caching.
        /// </summary>
        public void VerifyTicket(out string ixsIns)
        {
            AuthorizationProvider.VerifyTicket(out ixsIns);
        }

        public void WakeUp(string profileName, out string ldb, out string pdb)
        {
            AuthorizationProvider.WakeUp(profileName, out ldb, out pdb);
        }

        public bool VerifySession(IGApplicationInfo applicationInfo, IGLoginInfo loginInfo, IGSessionInfo sessionInfo)
        {
            return AuthorizationProvider.VerifySession(applicationInfo, loginInfo, sessionInfo);
        }

        public bool AuthenticateLdapUser(IGLoginInfo loginInfo)
        {
            return AuthorizationProvider.AuthenticateLdapUser(loginInfo);
        }

        public bool CheckWrongLoginLock(string profile, string user)
        {
            return AuthorizationProvider.CheckWrongLoginLock(profile, user);
        }

        public void SetWrongLoginAttempts(string profile, string user, bool validPassword)
        {
            AuthorizationProvider.SetWrongLoginAttempts(profile, user, validPassword);
        }

        #endregion

        /// <summary>
        /// Values outside 1..1440 fall back to 5, so 0 or 2000 gives a 5-minute sliding expiration.
        /// Each read of an entry extends its life.
        /// </summary>
        private void SetCachePolicy()
        {
            try
            {
                int authCacheExpiration = UserProcess.Configuration.GetParameter(GApplicationCommon.AuthCacheExpiration, m_cnDefaultCacheExpiration);
                if (authCacheExpiration < 1 || authCacheExpiration > m_cnMaxCacheExpiration)
                {
                    authCacheExpiration = m_cnDefaultCacheExpiration;
                }

                m_oCachePolicy = new CacheItemPolicy();
                m_oCachePolicy.SlidingExpiration = TimeSpan.FromMinutes(authCacheExpiration);
            }
            catch (Exception exc)
            {
                throw new GException(23200029, ThisAssembly, exc);
            }
        }

        /// <summary>
        /// Returns null both on a miss and when the stored object is not a T.
        /// </summary>
        private T GetCacheItem<T>(string group, string key)
            where T : class
        {
            try
            {
                lock (m_coStaticLock)
                {
                    return MemoryCache.Default[GetCacheKey(group, key)] as T;
                }
            }
            catch (Exception exc)
            {
                throw new GException(23200030, ThisAssembly, exc);
            }
        }

        /// <summary>
        /// Null items are skipped. Normal entries share the sliding CachePolicy, while lock entries
        /// get an absolute expiration LockExpiration seconds ahead. Set overwrites any existing
        /// entry with the same key.
        /// </summary>
        private void SetCacheItem(string group, string key, object item, bool isLock = false)
        {
            try
            {
                if (item != null)
                {
                    lock (m_coStaticLock)
                    {
                        MemoryCache.Default.Set(GetCacheKey(group, key), item, !isLock ? CachePolicy : new CacheItemPolicy() { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(LockExpiration) });
                    }
                }
            }
            catch (Exception exc)
            {
                throw new GException(23200031, ThisAssembly, exc);
            }
        }

        private void RemoveCacheItem(string group, string key)
        {
            try
            {
                lock (m_coStaticLock)
                {
                    MemoryCache.Default.Remove(GetCacheKey(group, key));
                }
            }
            catch (Exception exc)
            {
                throw new GException(23200032, ThisAssembly, exc);
            }
        }

        /// <summary>
        /// For example, group Authorize and key E#U#P give Authorize#E#U#P.
        /// </summary>
        private string GetCacheKey(string group, string key)
        {
            return string.Join("#", group, key);
        }

        /// <summary>
        /// Builds the key ticket-or-endpoint#user#profile. An anonymous login uses its ticket,
        /// taken from LoginInfo or rebuilt from the given session's licence, login number and login
        /// date, together with GCommon.AnonymousLogin. A named login uses the remote endpoint
        /// address and the trimmed user name. For example, endpoint E, user U and profile P give
        /// E#U#P.
        /// </summary>
        private string GetSessionKey(IGSessionInfo sessionInfo = null)
        {
            bool isAnonymous = UserProcess.AuthenticationType == GCommon.AuthenticationType.Anonymous;
            IGTicket ticket = null;
            if (isAnonymous)
            {
                if (sessionInfo == null)
                {
                    ticket = UserProcess.LoginInfo.Ticket;
                }
                else
                {
                    ticket = new GTicket
                    {
                        Licence = sessionInfo.LicAdr.BaseValueTrimmed,
                        LogPorCislo = sessionInfo.LogPorCislo.BaseValue,
                        DatumPrihlaseni = sessionInfo.DatLogin.BaseValue
                    };
                }
            }

            return string.Join("#",
                ticket == null ? UserProcess.RemoteEndpointAddress : ticket.ToString(),
                isAnonymous ? GCommon.AnonymousLogin : UserProcess.LoginInfo.User.BaseValueTrimmed,
                UserProcess.LoginInfo.Profile.BaseValueTrimmed
              );
        }

        /// <summary>
        /// With locking on, checks once a second for up to LockExpiration tries until no lock entry
        /// remains, then reads the session. A lock that outlives the loop yields null, which
        /// Authorize treats as a miss. For example, with LockExpiration 3 and a lock cleared after
        /// 1.5 s, the checks run at 0, 1 and 2 s, and the third finds the session.
        /// </summary>
        private IGSessionInfo GetCacheSessionInfo()
        {
            IGSessionInfo sessionInfo = null;
            string sessionKey = GetSessionKey();

            if (UseAuthorizeLock)
            {
                for (int i = 0; i < LockExpiration; i++)
                {
                    if (GetCacheItem<object>(m_csAuthorizeLock, sessionKey) == null)
                    {
                        sessionInfo = GetCacheItem<IGSessionInfo>(m_csAuthorize, sessionKey);
                        break;
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }
            else
            {
                sessionInfo = GetCacheItem<IGSessionInfo>(m_csAuthorize, sessionKey);
            }

            return sessionInfo;
        }

        private void SetCacheSessionInfo(IGSessionInfo sessionInfo)
        {
            // Keyed from the session itself, matching the key Authorize used for the lock.
            // Removing the lock afterwards releases requests polling in GetCacheSessionInfo.
            string sessionKey = GetSessionKey(sessionInfo);
            SetCacheItem(m_csAuthorize, sessionKey, sessionInfo);
            if (UseAuthorizeLock)
            {
                RemoveCacheItem(m_csAuthorizeLock, sessionKey);
            }
        }
    }
}

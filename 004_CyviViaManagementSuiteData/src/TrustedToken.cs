/*
 * Maps access tokens to rights loaded from the TrustedToken table, caching them per core.
 * GetTokenRights lowercases the token, loads the table on first use, and combines the token's
 * rights with those of the * entry.
 */
using System;
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;
using System.Linq;

namespace CyviVia.ManagementSuite.Data
{
    public class TrustedToken : DBSaveable
    {
        [EColumn]
        public string Token;
        [EColumn]
        public TokenRights Rights;
        public int TrustedToken_Idn;

        private static string lastCoreName = null;
        private static Dictionary<string, TokenRights> _trustedTokens = new Dictionary<string, TokenRights>();
        /// <summary>
        /// Reading this property clears the cache whenever the database's core name differs from
        /// the last one seen, so rights loaded for one core are never served for another.
        /// </summary>
        internal static Dictionary<string, TokenRights> TrustedTokens
        {
            get
            {
                // Make sure to update if we changed cores
                if (((Database.Database)Database.DBCache.db).CoreName != lastCoreName)
                {
                    lastCoreName = ((Database.Database)Database.DBCache.db).CoreName;
                    _trustedTokens.Clear();
                }
                return _trustedTokens;
            }
        }

        static void LoadTrustedTokenList(bool force)
        {
            
            // doesn't reload unless TrustedTokens.Keys == 0
            // and then only tokens from current core are saved
            if (!force && TrustedTokens.Keys.Count > 0)
                return;

            List<TrustedToken> trustedTokens = DB.Load<TrustedToken>("select * from TrustedToken", DBLoadSaveLevel.Everything);

            // add the default * will all no rights
            TrustedTokens["*"] = TokenRights.None;
            // A stored * row replaces the default None for the wildcard.
            foreach (var tt in trustedTokens)
            {
                // Tokens are stored in lowercase to match GetTokenRights, so lookups ignore case.
                TrustedTokens[tt.Token.ToLower()] = tt.Rights;
            }
        }

        public static TokenRights GetTokenRights(string token)
        {
            // A null token throws here, before any lookup.
            token = token.ToLower();
            LoadTrustedTokenList(force:false);
            
            TokenRights rights = TokenRights.None;
            TokenRights defaultTokenRights = TokenRights.None;
            
            TrustedTokens.TryGetValue(token, out rights);
            TrustedTokens.TryGetValue("*", out defaultTokenRights);

            // Example: a token with no row, with * set to None, gets None. A known token gets its
            // own rights plus whatever * grants.
            return rights | defaultTokenRights;
        }

        public int ID
        {
            get { return this.TrustedToken_Idn; }
            set { this.TrustedToken_Idn = value; }
        }

        public string TableName
        {
            get { return "TrustedToken"; }
        }

        public string IDColumnName
        {
            get { return "TrustedToken_Idn"; }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }
    }
}

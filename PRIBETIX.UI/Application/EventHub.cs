/*
 * Routes script calls from the Sciter UI to host-side handlers, choosing the handler by the text
 * before the first dot in the call name. Each handler is a delegate field set by the owning code.
 * Whatever the handler returns goes back to the script as the call's result.
 */
using System;
using System.Linq;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.Application {
    internal class EventHub : SciterEventHandler {
        /// <summary>
        /// Each handler receives the part of the name after the first dot and the script arguments
        /// unchanged.
        /// </summary>
        public Func<string, SciterValue[], SciterValue> SdkEvh;
        public Func<string, SciterValue[], SciterValue> HostEvh;
        public Func<string, SciterValue[], SciterValue> QuarantineEvh;
        public Func<string, SciterValue[], SciterValue> WhitelistEvh;
        public Func<string, SciterValue[], SciterValue> BlacklistEvh;
        public Func<string, SciterValue[], SciterValue> ReportsEvh;
        public Func<string, SciterValue[], SciterValue> LicenseEvh;
        public Func<string, SciterValue[], SciterValue> SettingsEvh;
        public Func<string, SciterValue[], SciterValue> SupportEvh;
        public Func<string, SciterValue[], SciterValue> DebugEvh;

        protected override bool OnScriptCall( SciterElement se, string name, SciterValue[] args, out SciterValue result ) {
            result = null;

            try {
                // A split limit of 2 keeps the rest together, so "Host.a.b" gives obj "Host" and
                // call "a.b". A name without a dot yields one element, which makes obj and call
                // both the whole name.
                string obj = name.Split( '.', 2 ).FirstOrDefault();
                string call = name.Split( '.', 2 ).LastOrDefault();

                // Returning true tells Sciter the call was handled; a prefix matching no case
                // falls through to return false.
                switch ( obj ) {
                    case "Host":
                        result = HostEvh( call, args );

                        return true;
                    case "Sdk":
                        result = SdkEvh( call, args );

                        return true;
                    case "Quarantine":
                        result = QuarantineEvh( call, args );

                        return true;
                    case "Whitelist":
                        result = WhitelistEvh( call, args );

                        return true;
                    case "Blacklist":
                        result = BlacklistEvh( call, args );

                        return true;
                    case "Reports":
                        result = ReportsEvh( call, args );

                        return true;
                    case "License":
                        result = LicenseEvh( call, args );

                        return true;
                    case "Settings":
                        result = SettingsEvh( call, args );

                        return true;
                    case "Support":
                        result = SupportEvh( call, args );

                        return true;
                    case "Debug":
                        result = DebugEvh( call, args );

                        return true;
                }
            } catch ( Exception ex ) {
                // Exceptions thrown by a handler, including invoking a delegate that was never
                // assigned, end here: they are logged, and the call is reported unhandled with a
                // null result.
                Logger.Fatal( ex, "An unexpected native error occurred" );
            }

            return false;
        }
    }
}

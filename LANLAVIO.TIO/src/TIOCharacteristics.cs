/*
 * Maps the TIO UART characteristic UUID strings to small integer ids. BtService uses these ids in
 * its switches and passes them to the app's callbacks. The lookup ignores case.
 */
using System;
using System.Collections.Generic;

namespace LANLAVIO.TIO
{
    internal class TioCharacteristics
    {
        /// <summary>
        /// These ids are the values BtService switches on. GetId returns -1 for anything else, and
        /// -1 matches none of them.
        /// </summary>
        internal const int RX = 0;
        internal const int TX = 1;
        internal const int RX_CREDITS = 2;
        internal const int TX_CREDITS = 3;
        internal const int RX_MTU = 4;
        internal const int TX_MTU = 5;
        private const string UART_RX_UUID = "00000001-0000-1000-8000-008025000000";
        private const string UART_TX_UUID = "00000002-0000-1000-8000-008025000000";
        private const string UART_RX_CREDITS_UUID = "00000003-0000-1000-8000-008025000000";
        private const string UART_TX_CREDITS_UUID = "00000004-0000-1000-8000-008025000000";
        private const string UART_RX_MTU_UUID = "00000009-0000-1000-8000-008025000000";
        private const string UART_TX_MTU_UUID = "0000000A-0000-1000-8000-008025000000";
        /// <summary>
        /// Keys are compared ignoring case, as the platform formats UUIDs in lowercase.
        /// </summary>
        private static readonly Dictionary<string, int> idsByUuid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { UART_RX_UUID, RX },
            { UART_TX_UUID, TX },
            { UART_RX_CREDITS_UUID, RX_CREDITS },
            { UART_TX_CREDITS_UUID, TX_CREDITS },
            { UART_RX_MTU_UUID, RX_MTU },
            { UART_TX_MTU_UUID, TX_MTU }
        };

        /// <summary>
        /// For example, "00000002-0000-1000-8000-008025000000" in lowercase, as the platform gives
        /// it, returns 1 (TX). A UUID not in the table returns -1.
        /// </summary>
        internal static int GetId(string uuid)
        {
            int id;
            try
            {
                // Unknown UUIDs and a null uuid both give -1. A null key makes TryGetValue throw,
                // which is caught here.
                if (!idsByUuid.TryGetValue(uuid, out id))
                {
                    id = -1;
                }
            }
            catch (ArgumentNullException)
            {
                id = -1;
            }
            return id;
        }
    }
}

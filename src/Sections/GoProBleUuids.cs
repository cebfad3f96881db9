/*
 * GATT identifiers for the camera's control-and-query service and its request and response
 * characteristics.
 */
using System;

namespace DordaRia.Sections
{
    public static class GoProBleUuids
    {
        public static readonly Guid ControlAndQueryService = Guid.Parse("0000fea6-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Each request characteristic's identifier differs from its response's only in the last
        /// digit of the first group.
        /// </summary>
        public static readonly Guid Command = Guid.Parse("b5f90072-aa8d-11e3-9046-0002a5d5c51b");
        public static readonly Guid CommandResponse = Guid.Parse("b5f90073-aa8d-11e3-9046-0002a5d5c51b");
        public static readonly Guid Settings = Guid.Parse("b5f90074-aa8d-11e3-9046-0002a5d5c51b");
        public static readonly Guid SettingsResponse = Guid.Parse("b5f90075-aa8d-11e3-9046-0002a5d5c51b");
        public static readonly Guid Query = Guid.Parse("b5f90076-aa8d-11e3-9046-0002a5d5c51b");
        public static readonly Guid QueryResponse = Guid.Parse("b5f90077-aa8d-11e3-9046-0002a5d5c51b");
    }
}

namespace Veldabex.BizObjects.VirtualClassRoom
{
    public static class VirtualClassRoomAPIFactory
    {
        /// <summary>
        /// The virtual classroom of the mandator, or null when the mandator has no service address set up.
        /// </summary>
        public static IVirtualClassRoomAPI CreateAPI(Mandator mandator, AppUser appUser = null)
        {
            if (string.IsNullOrEmpty(mandator.NetucateAPIUrl))
            {
                return null;
            }
            return new ViteroAPI(mandator, appUser);
        }
    }
}

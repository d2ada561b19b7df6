namespace LordaLor
{
    public sealed class ManikinFactory
    {
        /// <summary>
        /// To create a manikin class (only one per process)
        /// </summary>
        public static IManikin CreateManikin()
        {
            // The false flag creates the training-side connection rather than the baseboard
            // variant.
            return new Manikin(false);
        }
    }
}

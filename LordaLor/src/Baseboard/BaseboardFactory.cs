namespace LordaLor.Baseboard
{
    public class BaseboardFactory
    {
        /// <summary>
        /// To create a baseboard class (only one per process)
        /// </summary>
        public static IBaseboard CreateBaseboard()
        {
            // The same Manikin class is created with the flag set to true and exposed through the
            // baseboard interface.
            return new Manikin(true);
        }
    }
}

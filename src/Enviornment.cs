using log4net.Config;

namespace HorizonShippingApp
{
    /// <summary>
    /// Sets up logging from the log4net section of App.config, which writes
    /// HorizonShippingApp/HorizonShippingApp.log in the user's application-data folder
    /// </summary>
    static class Enviornment
    {
        public static void Setup()
        {
            // Messages logged before this call are not written.
            XmlConfigurator.Configure();
        }
    }
}

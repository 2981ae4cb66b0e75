namespace ElbeVo
{
    using System.ServiceProcess;

    static class Program
    {
        /// <summary>
        /// The service's entry point. The service control manager runs it.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new HotspotService());
        }
    }
}

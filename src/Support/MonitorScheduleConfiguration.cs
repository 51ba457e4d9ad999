namespace TrackIt.Core.Configuration
{
    /// <summary>
    /// The configuration of a monitor service's schedule, kept in that service's component.
    /// </summary>
    public class MonitorScheduleConfiguration : ConfigurationDataHandler
    {
        public MonitorScheduleConfiguration(string serviceName)
            : base(serviceName)
        {
        }
    }
}

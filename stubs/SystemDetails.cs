// Stand-in for the system details model that SetSystemSettings takes: only the members it reads.
namespace message.models.systemsettings
{
    public class SystemDetails
    {
        public string BuildDate { get; set; }
        public string ComputerName { get; set; }
        public string MacAddress { get; set; }
        public string SystemVersion { get; set; }
    }
}

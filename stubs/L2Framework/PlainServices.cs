// Plain stand-ins for L2 services whose hosts are not rebuilt here: the remote configuration
// service, the instrument database, the exchange download counter and the performance tracker.
// Each only logs what it was asked.

namespace L2.GeneralFunctionLibrary.RemoteConfigSystem
{
    public class RemoteConfigService
    {
        public static readonly RemoteConfigService Instance = new RemoteConfigService();

        public void SetUserAccount(string account)
        {
            Logger.Logger.LogInfo("RemoteConfigService: user account " + account);
        }

        public void GetAllConfig()
        {
            Logger.Logger.LogInfo("RemoteConfigService: all configuration requested");
        }
    }
}

namespace L2.GeneralFunctionLibrary.InstrumentDatabase
{
    public class InstrumentDatabase
    {
        public static readonly InstrumentDatabase Instance = new InstrumentDatabase();

        public string Environment { get; set; }

        public void LoadAll()
        {
            Logger.Logger.LogInfo("InstrumentDatabase: load all for " + Environment);
        }
    }
}

namespace L2.GeneralFunctionLibrary.Instrument
{
    public class ExchangeCounter
    {
        public static readonly ExchangeCounter Instance = new ExchangeCounter();

        public int Requested { get; set; }
        public int Recieved { get; set; }
    }
}

namespace L2.GeneralFunctionLibrary
{
    public class PerformanceTracker
    {
        public static readonly PerformanceTracker Instance = new PerformanceTracker();

        public string UserAccount { get; set; }

        public void StartUpTimeStart()
        {
            Logger.Logger.LogInfo("PerformanceTracker: start-up timing started for " + UserAccount);
        }
    }
}

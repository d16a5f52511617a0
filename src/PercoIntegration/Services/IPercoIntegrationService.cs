using System.Collections.Generic;
using System.Threading.Tasks;
using PercoIntegration.Types;

namespace PercoIntegration.Services
{
    public interface IPercoIntegrationService
    {
        bool SetConfig(PercoIntegrationSettings settings);
        Task<bool> SynchronizeStaff();
        Task<IReadOnlyList<CutChannelInfo>> GetChannelsAsync();
    }
}

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Analytics.SDK;

namespace PercoIntegration.Services
{
    public interface IAnalyticsHttpService
    {
        void SetupServerParameters();
        Task<PersonData> AddPersonAsync(PersonData personToAdd, CancellationToken cancellationToken);
        Task<IReadOnlyList<PersonData>> GetAllPersonsAsync(CancellationToken cancellationToken);
        Task<bool> DeletePersonAsync(ModifyObjectRequest request, CancellationToken cancellationToken);
        Task<IReadOnlyList<ChannelInfo>> GetChannelsAsync(CancellationToken cancellationToken);
    }
}

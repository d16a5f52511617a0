/*
 * Exposes the integration service over HTTP under the perco route. POST save_settings stores
 * settings from the JSON body, GET synchronize_db runs a staff synchronization, and GET channels
 * lists analytics channels.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using PercoIntegration.Services;
using PercoIntegration.Types;

namespace PercoIntegration.Controllers
{
    [Route("perco")]
    public class PercoIntegrationController : ControllerBase
    {
        private IPercoIntegrationService PercoIntegrationService { get; }

        public PercoIntegrationController(IPercoIntegrationService percoIntegrationService)
        {
            PercoIntegrationService = percoIntegrationService ?? throw new ArgumentNullException(nameof(percoIntegrationService));
        }

        [HttpPost("save_settings")]
        public IActionResult SaveSettings([FromBody] PercoIntegrationSettings settings)
        {
            var configUpdated = PercoIntegrationService.SetConfig(settings);
            Console.WriteLine("configUpdated: " + configUpdated);
            // This always answers 200; a failed save shows only as false in the body.
            return Ok(configUpdated);
        }

        [HttpGet("synchronize_db")]
        public async Task<IActionResult> SynchronizeDB()
        {
            // The service catches its own errors here, so a failed sync also comes back as 200
            // with false.
            var synchronized = await PercoIntegrationService.SynchronizeStaff().ConfigureAwait(false);
            Console.WriteLine("synchronized: " + synchronized);
            return Ok(synchronized);
        }
        
        [HttpGet("channels")]
        public async Task<IActionResult> GetChannels()
        {
            var channels = await PercoIntegrationService.GetChannelsAsync().ConfigureAwait(false);
            // Unlike the other actions, a failure here is rethrown by the service rather than
            // returned as false.
            return Ok(channels);
        }
    }
}

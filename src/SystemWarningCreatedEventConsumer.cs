/*
 * Adds at most one entry to the admin system warnings list when that list is built, using the
 * message TestDataPlugin returns, and adds nothing when the message is empty.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SquarePOSSync
{
    /// <summary>
    /// Represents system warning creation event consumer
    /// </summary>
    public class SystemWarningCreatedEventConsumer :
        IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields

        private readonly TestDataPlugin _testDataPlugin;

        #endregion

        #region Ctor

        public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
        {
            _testDataPlugin = testDataPlugin;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Handle system warning creation event
        /// </summary>
        /// <param name="eventMessage">Event</param>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            // Fetched each time warnings are built, so the warning reflects the current message.
            var messageAboutLicence = await _testDataPlugin.GetMessageAboutLicenceAsync();

            // A null or empty message means no warning is added.
            if (string.IsNullOrEmpty(messageAboutLicence))
                return;

            // The plugin's system name is prefixed to the text so the warning's source is visible.
            // DontEncode lets the text be shown without HTML encoding.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName}: {messageAboutLicence}",
                DontEncode = true
            });
        }

        #endregion
    }
}

using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels.RSE
{
    public class RSERequestParametersViewModel
    {
        /// <summary>The id of the last event the caller has; 0 or absent gives every event.</summary>
        public long LastEventId { get; set; }

        public static explicit operator RSERequestParameters(RSERequestParametersViewModel viewModel) =>
            viewModel.CopyTo<RSERequestParameters>() ?? new RSERequestParameters();
    }
}

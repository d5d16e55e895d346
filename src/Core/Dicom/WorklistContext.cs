/*
 * Holds the API client and profile handed to a worklist server as its user state.
 */
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;

namespace ClinicAgent.Core.Dicom;

internal class WorklistContext
{
    public required LansaZaApiClient ApiClient { get; init; }
    public required RvgProfile Profile { get; init; }
}

/*
 * Holds one geocoding answer: address, latitude, longitude and two code strings, all strings
 * defaulting to empty.
 */
using System.Net.Http;
using System.Text.Json;

namespace GcsX.Services;

public class GeocodingResult
{
    public string Address { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string PlusCode { get; set; } = string.Empty;
    public string What3Words { get; set; } = string.Empty;
}

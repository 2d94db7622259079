/*
 * Carries one item's title, year, overview, numeric rating and poster address.
 */
namespace MeltaLio.Core;

public record TmdbDetails(string? Title, string? Year, string? Overview, double Rating, string? PosterUrl);

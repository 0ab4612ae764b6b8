/*
 * Each step feeds the next: a catalog read error stops the run before any matches are read,
 * locations are read only when the catalog has a cache, and then the written manifest.json and the
 * verifier's notes and errors are printed. Exit code 2 means a wrong argument count, 1 a catalog
 * error or any verification error, and 0 a dataset with no errors.
 */
using System.Text.Json;
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Dataset;

// The library used as its outside callers use it: the website dataset from a card cache and a
// sessions folder, then the dataset verified.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: LibraryExample <cardCache> <sessions> <out>");
    return 2;
}
string cardCache = args[0], sessions = args[1], output = args[2];

CardCatalog cards = CardCatalogReader.Read(null, cardCache);
if (cards.Error is not null)
{
    Console.Error.WriteLine(cards.Error);
    return 1;
}
MatchCorpus matches = MatchCorpus.Read(sessions, publicProfile: false);
LocationCatalog? locations = cards.Cache is null ? null : LocationCatalog.Read(cards.Cache);

DatasetWriter.Write(output, "LibraryExample", DateTimeOffset.UtcNow, cards, matches, locations: locations);

// GetProperty throws KeyNotFoundException when the manifest lacks a counts or warnings property,
// so a manifest without either ends the run here.
using (JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "manifest.json"))))
{
    foreach (JsonProperty count in manifest.RootElement.GetProperty("counts").EnumerateObject())
        Console.WriteLine($"{count.Name}: {count.Value}");
    foreach (JsonElement warning in manifest.RootElement.GetProperty("warnings").EnumerateArray())
        Console.WriteLine("warning: " + warning.GetString());
}

VerifyResult verified = DatasetVerifier.Verify(output);
foreach (string note in verified.Notes) Console.WriteLine("note: " + note);
foreach (string error in verified.Errors) Console.WriteLine("error: " + error);
Console.WriteLine(verified.Errors.Count == 0 ? "dataset verified" : $"dataset has {verified.Errors.Count} error(s)");
return verified.Errors.Count == 0 ? 0 : 1;

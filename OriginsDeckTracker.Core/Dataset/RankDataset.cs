/*
 * Turns a RankLadder into nested JsonObject values: one object per league, in the ladder's list
 * order, each carrying its divisions as a list of objects in their order. Nullable numbers are
 * handed to Add as they stand, and the ladder's Error text is not carried into the document.
 */
using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Dataset {
    /// <summary>The ranked ladder as a JSON document.</summary>
    public static class RankDataset {
        public static JsonObject Document(RankLadder ladder) {
            var leagues = new List<object?>(ladder.Leagues.Count);
            foreach (var league in ladder.Leagues) {
                var divisions = new List<object?>(league.Divisions.Count);
                foreach (var division in league.Divisions) {
                    divisions.Add(new JsonObject()
                        .Add("order", division.Order)
                        .Add("index", division.Index)
                        .Add("name", division.Name)
                        .Add("minVp", division.MinimumVp));
                }
                leagues.Add(new JsonObject()
                    .Add("id", league.Id)
                    .Add("name", league.Name)
                    .Add("winVp", league.WinVp)
                    .Add("lossVp", league.LossVp)
                    .Add("protectedFloorVp", league.ProtectedFloorVp)
                    .Add("vpDecay", league.VpDecay)
                    .Add("divisions", divisions));
            }
            // contentVersion is null when the ladder came from a failed read, since only a
            // successful parse sets it.
            return new JsonObject()
                .Add("contentVersion", ladder.ContentVersion)
                .Add("leagues", leagues);
        }
    }
}

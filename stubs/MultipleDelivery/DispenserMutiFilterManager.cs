/*
 * Stand-in for the other plug-in that gives dispensers five side filters: a manager with a static
 * Instance that keeps, per planet, five side filters for every dispenser of that planet's factory.
 */
using System.Collections;
using System.Collections.Generic;

namespace MultipleDelivery_MOD.src
{
    public class DispenserMutiFilterManager
    {
        public static DispenserMutiFilterManager Instance { get; } = new DispenserMutiFilterManager();

        private readonly Dictionary<int, Dictionary<int, int[]>> _planets = new Dictionary<int, Dictionary<int, int[]>>();

        /// <summary>The planet's table, with a row of five empty slots for each live dispenser it did not know yet.</summary>
        public IDictionary GetMutiFilterdata(int planetId)
        {
            if (!_planets.TryGetValue(planetId, out Dictionary<int, int[]> table))
                _planets[planetId] = table = new Dictionary<int, int[]>();
            GameData data = GameMain.data;
            for (int i = 0; data != null && i < data.factoryCount; i++)
            {
                PlanetFactory f = data.factories[i];
                if (f?.planet == null || f.planet.id != planetId) continue;
                for (int d = 1; d < f.transport.dispenserCursor; d++)
                    if (f.transport.dispenserPool[d] != null && !table.ContainsKey(d)) table[d] = new int[5];
            }
            return table;
        }

        public void SetDispenserFilter(int planetId, int dispenserId, int filterIndex, int itemId)
        {
            var table = (Dictionary<int, int[]>)GetMutiFilterdata(planetId);
            if (table.TryGetValue(dispenserId, out int[] row) && filterIndex >= 0 && filterIndex < row.Length)
                row[filterIndex] = itemId;
        }
    }
}

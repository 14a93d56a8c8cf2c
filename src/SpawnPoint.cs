/*
 * Lists, for one spot in a level, each game mode and group that may start there; Scene gives
 * DeathMatch entries group -1.
 */
using System.Collections.Generic;
using UnityEngine;

public class SpawnPoint : MonoBehaviour
{
    [System.Serializable]
    public class Entry
    {
        public GameModeManager.GameModeType gameMode;
        public int groupId;
    }

    public List<Entry> spawnPoints = new List<Entry>();
}

/*
 * One ranking row (rank, name, score), deserialized from the score server's JSON reply.
 */
using UnityEngine;

public class PlayerRecord
{
    public int rank { get; set; }
    public string player_name { get; set; }
    public int score { get; set; }
}

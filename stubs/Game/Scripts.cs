// Stand-in of the game's own scripts: only the types, and the fields of them, that GlobalVoiceM
// looks up by reflection in the assembly named Assembly-CSharp.
using UnityEngine;

// Holds a player's voice output: his AudioSource sits on the same object.
public class PlayerVoiceChat : MonoBehaviour { }

// The local player's controller, with its stamina.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;

    void Awake() { instance = this; }
}

// A player's flashlight: its spot light is a child object.
public class FlashlightController : MonoBehaviour { }

// An item asset of the game.
public class Item : Object
{
    public string itemName;
    public int value;
}

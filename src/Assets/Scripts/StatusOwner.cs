/*
 * Holds the one Status that Monster and MonsterCharacter read and write through this component.
 */
using UnityEngine;

public class StatusOwner : MonoBehaviour {

	public Status status;
}

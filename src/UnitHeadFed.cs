/*
 * A component that only holds an integer counter for assembly-internal code.
 */
using UnityEngine;

namespace HerobrineNotRemoved;

public class UnitHeadFed : MonoBehaviour
{
	internal int count;
}

using System.Collections;
using UnityEngine;

namespace HerobrineNotRemoved;

public class UnitHeadUpright : MonoBehaviour
{
	// A frame after it appears, turn it level about the vertical, keeping the way
	// it was facing, and stop it spinning.
	private void OnEnable() => StartCoroutine(StandSoon());

	private IEnumerator StandSoon()
	{
		// Waits one frame, so Stand runs after whatever placed the head on the frame it was
		// enabled.
		yield return null;
		Stand();
	}

	internal void Stand()
	{
		var level = Vector3.ProjectOnPlane(transform.forward, Vector3.up);

		// A head facing straight up or down has no level forward, so it falls back to its down
		// vector, then to world forward.
		if (level.sqrMagnitude < 1e-4f)
			level = Vector3.ProjectOnPlane(-transform.up, Vector3.up);

		if (level.sqrMagnitude < 1e-4f)
			level = Vector3.forward;

		transform.rotation = Quaternion.LookRotation(level.normalized, Vector3.up);

		var body = GetComponent<Rigidbody>();

		if (body != null)
			body.angularVelocity = Vector3.zero;
	}
}

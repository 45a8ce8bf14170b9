/*
 * Contract for objects that a pool can hand out again, resetting their state on reuse.
 */
using UnityEngine;

public interface Pool {
    void ReActive();
}

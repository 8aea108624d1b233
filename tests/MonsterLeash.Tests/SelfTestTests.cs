/*
 * Checks that the self test's private `Safe` wrapper stops an exception thrown inside a nested
 * coroutine step, counts it once in `_fail` and lets the outer coroutine go on.
 */
using System;
using System.Collections;
using System.Reflection;
using MonsterLeash.Dev;
using UnityEngine;
using Xunit;

namespace MonsterLeash.Tests;

/// <summary>The in-game self test's guard around its steps.</summary>
public class SelfTestTests : HostTest
{
    /// <summary>
    /// Set only when `RunLike` resumes after the guarded step.
    /// </summary>
    private bool _after;

    private static IEnumerator NestedStepThrows()
    {
        // Yields once first, so the throw happens on a later frame inside the nested enumerator.
        yield return null;
        throw new NullReferenceException("no leash after a failed use");
    }

    private static IEnumerator Scene()
    {
        yield return NestedStepThrows();
    }

    private IEnumerator RunLike(IEnumerator guarded)
    {
        yield return guarded;
        _after = true;
    }

    [Fact]
    public void AnExceptionInANestedStepCountsAsAFailureAndTheRunGoesOn()
    {
        var test = new GameObject("SelfTest").AddComponent<SelfTest>();
        // Disabled so the component doesn't run its own steps; its active GameObject can still
        // start coroutines.
        test.enabled = false;
        const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;
        // Reflection reaches the private `Safe` method and wraps `Scene()` in it.
        var safe = (IEnumerator)typeof(SelfTest).GetMethod("Safe", Own).Invoke(test, new object[] { Scene() });
        test.StartCoroutine(RunLike(safe));
        Frames.Run(1f);
        Assert.True(_after, "the coroutine chain stopped at the nested step");
        Assert.Equal(1, (int)typeof(SelfTest).GetField("_fail", Own).GetValue(test));
        UnityEngine.Object.Destroy(test.gameObject);
    }
}

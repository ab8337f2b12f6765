/*
 * Rule tests for the plug-in's startup. Each kind of damage MeshBin can produce must be refused
 * with its own message, and only the mine rigs accept the nonuniform bind. UnionVisuals must leave
 * a material that other code changed, and StartupGuard.Run must drive nested enumerator steps with
 * one report for each failure, deadline or early dispose. Step builds enumerators that record
 * their yields and their disposal into trace, and Run drains the guard and collects what it
 * reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EngineerUnionBuilderPlaytest;
using RoR2;
using UnityEngine;
using Xunit;

namespace EngineerUnionBuilder.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("signature", "Invalid mesh signature.")]
        [InlineData("dimensions", "Invalid mesh dimensions.")]
        [InlineData("bone name", "Missing/duplicate reference bone: Bone0")]
        [InlineData("bind", "Singular bind matrix.")]
        [InlineData("bone index", "Bone out of range.")]
        [InlineData("weight", "Invalid skin weight.")]
        [InlineData("index", "Triangle out of range.")]
        [InlineData("trailing", "Unexpected trailing mesh data.")]
        [InlineData("nonuniform", "Unsupported nonuniform bind variant: EngiTurretMesh")]
        public void ReadMeshRefusesADamagedMesh(string damage, string error)
        {
            // The turret asset is written with fifteen bones, and each kind of damage must fail
            // the prepare stage of EngiTurretBody with its own message.
            var log = Host.Load(Host.Write("turret", Host.MeshBin(15, null, damage)));
            Assert.Contains("stage=prepare:EngiTurretBody System.IO.InvalidDataException: " + error, log);
            Assert.Single(Host.Skins("EngiTurretBody"));
        }

        [Theory]
        [InlineData("pressure-mine", 2, null)]
        [InlineData("spider-mine", 14, "Screw")]
        public void MineRigsAcceptTheNonuniformBindVariant(string asset, int bones, string special)
        {
            // The nonuniform bind that the turret refuses is accepted here; the mines log that
            // variant and still register.
            var log = Host.Load(Host.Write(asset, Host.MeshBin(bones, special, "nonuniform")));
            Assert.Contains("ENGINEER_E1_MINE_BIND_VARIANT", log);
            Assert.Contains("ENGINEER_E1_REGISTERED", log);
        }

        [Fact]
        public void UnionVisualsLeavesAValueThatOtherCodeChanged()
        {
            Host.Load();
            var display = UnityEngine.Object.Instantiate(SurvivorCatalog.allSurvivorDefs.Single().displayPrefab);
            var turret = display.transform.Find("TurretHolder").GetComponentInChildren<SkinnedMeshRenderer>(true);
            var native = turret.sharedMesh;
            Host.Controller(display).ApplySkin(1); GameHost.Frame();
            var other = new Material(turret.sharedMaterial) { name = "other" };
            turret.sharedMaterial = other;
            // This is checked without a frame: the native mesh comes back, while the material set
            // by other code stays in place.
            Host.Controller(display).ApplySkin(0);
            Assert.Same(native, turret.sharedMesh); Assert.Same(other, turret.sharedMaterial);
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so trace starts empty in every test.
        /// </summary>
        private readonly List<string> trace = new List<string>();
        /// <summary>
        /// Yields name1, then the nested enumerator itself rather than its items, then throws
        /// failure if it is set, then name2; finally records disposal whether the step ends, throws
        /// or is disposed early.
        /// </summary>
        private IEnumerator Step(string name, IEnumerator nested = null, Exception failure = null)
        {
            try
            {
                yield return name + "1";
                if (nested != null) yield return nested;
                if (failure != null) throw failure;
                yield return name + "2";
            }
            finally { trace.Add("disposed " + name); }
        }
        private List<Exception> Run(IEnumerator steps, Func<bool> expired = null, int take = int.MaxValue)
        {
            var reported = new List<Exception>();
            // The deadline check defaults to never expiring, and every exception the guard reports
            // is collected.
            var run = StartupGuard.Run(() => steps, expired ?? (() => false), reported.Add);
            // Casting each item to string only works if the guard flattens nested enumerators;
            // leaving the using disposes the guard, which is how take ends a run early.
            using (run as IDisposable) for (int i = 0; i < take && run.MoveNext(); i++) trace.Add((string)run.Current);
            return reported;
        }

        [Fact]
        public void StartupGuardRunsNestedStepsInOrder()
        {
            Assert.Empty(Run(Step("outer", Step("inner"))));
            // The inner step finishes and is disposed before the outer step continues.
            Assert.Equal(new[] { "outer1", "inner1", "inner2", "disposed inner", "outer2", "disposed outer" }, trace);
        }

        [Fact]
        public void StartupGuardReportsAFailureOnceWithEveryStepDisposed()
        {
            var failure = new InvalidOperationException("broken");
            Assert.Same(failure, Assert.Single(Run(Step("outer", Step("inner", null, failure)))));
            // The same exception instance is reported exactly once, and outer2 is never reached.
            Assert.Equal(new[] { "outer1", "inner1", "disposed inner", "disposed outer" }, trace);
        }

        [Fact]
        public void StartupGuardReportsTheDeadlineOnceWithEveryStepDisposed()
        {
            int checks = 0;
            // The check returns false on its first three calls and true from the fourth, so only
            // outer1 and inner1 come out before the one TimeoutException is reported.
            Assert.IsType<TimeoutException>(Assert.Single(Run(Step("outer", Step("inner")), () => ++checks > 3)));
            Assert.Equal(new[] { "outer1", "inner1", "disposed inner", "disposed outer" }, trace);
        }

        [Fact]
        public void StartupGuardReportsAnEarlyDisposeAsCancellation()
        {
            // Stopping after one item and disposing counts as cancellation.
            Assert.IsType<OperationCanceledException>(Assert.Single(Run(Step("outer"), take: 1)));
            Assert.Equal(new[] { "outer1", "disposed outer" }, trace);
        }
    }
}

using System;
using RVA;
using UnityEngine;
using Xunit;

namespace RVA.Tests
{
    /// <summary>The pure rules the flight jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void BudgetScaleRoundsToStepsWithinItsRangeAndKeepsANearbyScale()
        {
            Game.Start();
            // 60° vertical, 16:9: about 91.5° across.
            Camera cam = new GameObject("cam").AddComponent<Camera>();
            Assert.Equal(0.35f, ScaledAuroraInstance.BudgetScale(0.35f, 1f, -1f, null, 1f));
            Assert.Equal(0.35f, ScaledAuroraInstance.BudgetScale(0.35f, 1f, -1f, cam, 120f));   // fills the view
            Assert.Equal(0.45f, ScaledAuroraInstance.BudgetScale(0.35f, 1f, -1f, cam, 60f));    // 0.432 to a 0.05 step
            Assert.Equal(1f, ScaledAuroraInstance.BudgetScale(0.35f, 1f, -1f, cam, 1f));        // capped
            Assert.Equal(0.6f, ScaledAuroraInstance.BudgetScale(0.35f, 0.6f, -1f, cam, 1f));
            Assert.Equal(0.35f, ScaledAuroraInstance.BudgetScale(0.35f, 0.2f, -1f, cam, 1f));   // cap raised to the configured scale
            Assert.Equal(0.36f, ScaledAuroraInstance.BudgetScale(0.36f, 1f, -1f, cam, 86.6f));  // 0.370 rounds under the configured scale

            // A reading of 0.480: a current auto scale within 0.04 stays, anything else takes the step.
            Assert.Equal(0.5f, ScaledAuroraInstance.BudgetScale(0.35f, 1f, -1f, cam, 54f));
            Assert.Equal(0.5f, ScaledAuroraInstance.BudgetScale(0.35f, 1f, 0.35f, cam, 54f));   // the configured scale is no auto scale
            Assert.Equal(0.45f, ScaledAuroraInstance.BudgetScale(0.35f, 1f, 0.45f, cam, 54f));
            Assert.Equal(0.5f, ScaledAuroraInstance.BudgetScale(0.35f, 1f, 0.55f, cam, 54f));
            Assert.Equal(0.5f, ScaledAuroraInstance.BudgetScale(0.35f, 0.5f, 0.51f, cam, 54f)); // over the cap
        }

        static CelestialBody Body(string name, double radius, Vector3 at, CelestialBody parent = null)
        {
            var b = new GameObject(name).AddComponent<CelestialBody>();
            b.bodyName = name;
            b.Radius = radius;
            b.referenceBody = parent;
            b.transform.position = at;
            return b;
        }

        [Fact]
        public void EclipseCoverageIsTheShareOfTheSunsDiscBehindTheParent()
        {
            Game.Start();
            // Seen from the moon at (1000, 0, 0): the sun 0.01 rad across in radius, the parent
            // 100 away and 0.02 rad in radius, d rad off the sun's direction.
            CelestialBody sun = Body("Sun", 1000.0 * Math.Sin(0.01), Vector3.zero);
            CelestialBody planet = Body("Planet", 100.0 * Math.Sin(0.02), Vector3.zero, sun);
            CelestialBody moon = Body("Moon", 1.0, new Vector3(1000f, 0f, 0f), planet);
            float At(double d)
            {
                planet.transform.position = new Vector3((float)(1000.0 - 100.0 * Math.Cos(d)), (float)(100.0 * Math.Sin(d)), 0f);
                return AuroraEclipse.Coverage(moon, sun);
            }
            Assert.Equal(1f, At(0.0));
            Assert.Equal(0.25f, At(0.025), 3);
            Assert.Equal(0.75f, At(0.015), 3);
            Assert.Equal(0f, At(0.031));
            Assert.Equal(0f, At(Math.PI));                 // the parent behind the moon

            At(0.0);
            Assert.Equal(0f, AuroraEclipse.Coverage(planet, sun));   // its parent is the sun
            Assert.Equal(0f, AuroraEclipse.Coverage(sun, sun));
            Assert.Equal(0f, AuroraEclipse.Coverage(moon, null));
            Assert.Equal(0f, AuroraEclipse.Coverage(Body("Rogue", 1.0, Vector3.one), sun));
            planet.transform.position = new Vector3(-1000f, 0f, 0f);  // on the line, but past the sun
            Assert.Equal(0f, AuroraEclipse.Coverage(moon, sun));
            sun.Radius = 0.0;                                          // a point sun is hidden or not
            Assert.Equal(1f, At(0.01));
            Assert.Equal(0f, At(0.03));
        }

        [Fact]
        public void ArcFadeRampsOverTheLast015BeforeItsThreshold()
        {
            Assert.Equal(1f, AuroraStormScheduler.ArcFade(0f, 0f));
            Assert.Equal(1f, AuroraStormScheduler.ArcFade(0.0005f, 0f));
            Assert.Equal(0f, AuroraStormScheduler.ArcFade(0.6f, 0.3f));
            Assert.Equal(0f, AuroraStormScheduler.ArcFade(0.6f, 0.45f));
            Assert.Equal(0.15625f, AuroraStormScheduler.ArcFade(0.6f, 0.4875f), 4);
            Assert.Equal(0.5f, AuroraStormScheduler.ArcFade(0.6f, 0.525f), 4);
            Assert.Equal(1f, AuroraStormScheduler.ArcFade(0.6f, 0.6f), 4);
            Assert.Equal(1f, AuroraStormScheduler.ArcFade(0.6f, 1f));
        }
    }
}

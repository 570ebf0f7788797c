/*
 * Tests the rules of ImmersivePtzOperations without a PTZ controller, using Ops, a subclass over a
 * tile that has none, which records each request as text and lets the first FailingSets position
 * requests fail. The tests cover which cell a point falls in, zooming only inside the immersive
 * area, range checks that throw before any request, RestoreState replaying the indicator and
 * layout and retrying a position, and round trips between the Tucson and Iptz coordinate, layout
 * and divider types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.UI.Tucson.Core.Immersive;
using Functional.Option;
using libTucson.Iptz;
using Xunit;
using CellLayout = Dranetia.Phoenix.UI.Tucson.Core.Immersive.CellLayout;
using Coordinates = Dranetia.Phoenix.UI.Tucson.Core.Immersive.Coordinates;
using DividerValues = Dranetia.Phoenix.UI.Tucson.Core.Immersive.DividerValues;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// Immersive PTZ: ImmersivePtzOperations' rules for a tile without a controller (no ITucsonController can be made
    /// under Mono) and the conversions to and from the Iptz messages. (Iptz requests through
    /// DecoderBase.VideoElementControl: VideoTests.)
    /// </summary>
    public class ImmersiveTests
    {
        /// <summary>
        /// With centre 0.5 and height 0.25 the band runs from 0.375 to 0.625: y at 0.375 is Top and
        /// y at 0.625 is Bottom, so the edges belong to the cells and only points strictly inside
        /// give None. With a zero height at 0 or 1, every point lies below or above the divider.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0.1, SubCell.Bottom)]
        [InlineData(1, 0, 0.9, SubCell.Top)]
        [InlineData(0.5, 0.25, 0.375, SubCell.Top)]
        [InlineData(0.5, 0.25, 0.4, SubCell.None)]
        [InlineData(0.5, 0.25, 0.625, SubCell.Bottom)]
        public void DetermineSubCell_FollowsTheDividerBand(double center, double height, double y, SubCell expected)
        {
            // DividerValues takes height first and centre second, the reverse of the theory's
            // parameters.
            Assert.Equal(expected, new Ops().DetermineSubCell(new Point(0.5, y), new DividerValues(height, center, false)));
        }

        [Fact]
        public async Task ZoomOnPoint_OnlyInTheImmersiveArea_AtAFractionOfThatArea()
        {
            // Default divider (centre 0.5, height 0.01): the immersive area starts at 0.505.
            var ops = new Ops();
            // y 0.2 is above the divider and y 0.5 lies inside its band, so neither produces a
            // zoom request.
            await ops.ZoomInOnPoint(new Point(0.5, 0.2));
            await ops.ZoomInOnPoint(new Point(0.5, 0.5));
            Assert.Empty(ops.Calls);

            await ops.ZoomInOnPoint(new Point(0.25, 0.75));
            await ops.ZoomOutOnPoint(new Point(0.25, 0.75));

            // y 0.75 becomes (0.75 - 0.505) / (1 - 0.505) = 0.245 / 0.495 ≈ 0.49495 of the
            // immersive area, while x passes through unchanged; zooming in sends +0.1 and zooming
            // out sends -0.1.
            Assert.Equal(new[] { "Zoom 0.25 0.49495 0.1", "Zoom 0.25 0.49495 -0.1" }, ops.Calls);
        }

        [Fact]
        public async Task OutOfRangeValuesAndATileWithoutController_AreRefused()
        {
            // The factory returns null, not an operations object, for a tile without a controller.
            Assert.Null(new ImmersivePtzOperationsFactory().Get(new TileWithoutController()));
            var ops = new Ops();
            // The exception's ParamName must name the argument that is out of range.
            async Task Refused(string parameter, Func<Task> call) =>
                Assert.Equal(parameter, (await Assert.ThrowsAsync<ArgumentOutOfRangeException>(call)).ParamName);

            // Velocities just past ±1 are refused, for x as well as y.
            await Refused("vx", () => ops.SetVelocities(1.01, 0, 0));
            await Refused("vy", () => ops.SetVelocities(0, -1.01, 0));
            await Refused("vz", () => ops.SetVelocities(0, 0, 2));
            await Refused("xPercent", () => ops.GetAbsoluteCoordsFromCellCoords(1.1, 0.5, SubCell.Bottom));
            await Refused("yPercent", () => ops.SetZoomUnderCellCoords(0.5, -0.1, 0.1));
            // The range checks run before any request, so nothing was recorded.
            Assert.Empty(ops.Calls);

            // Zoom velocity may be the leave-zoom sentinel.
            await ops.SetVelocities(-1, 1, Coordinates.IgnoreZoom);
        }

        [Fact]
        public async Task RestoreState_IndicatorAndLayout_ThenRetriesThePosition()
        {
            // The first two SetAbsoluteCoords calls report failure and the third succeeds.
            var ops = new Ops { FailingSets = 2 };
            await ops.SetImmersivePositionIndicator(true);
            // Clears the indicator call so that only what RestoreState sends is compared.
            ops.Calls.Clear();

            // Without coordinates, only the remembered indicator and the panoramic-and-immersive
            // layout are sent, no position is set, and no coordinates are recorded as requested.
            await ops.RestoreState();
            var restored = new[] { "Indicator True", "Layout PANORAMIC_AND_IMMERSIVE" };
            Assert.Equal(restored, ops.Calls);
            Assert.Null(ops.GetLastRequestedCoordinates());

            ops.Calls.Clear();
            await ops.RestoreState(100, -20, 0.3);

            // Two failing position requests plus the successful one make three identical attempts,
            // each sent for the Bottom sub-cell.
            Assert.Equal(restored.Concat(Enumerable.Repeat("Set 100 -20 0.3 Bottom", 3)), ops.Calls);
            Assert.Equal(Tuple.Create(100.0, -20.0, 0.3), ops.GetLastRequestedCoordinates());
            Assert.Equal(0.3, ops.CurrentZoomLevel);
        }

        [Fact]
        public async Task Conversions_KeepValuesAndSubCells_AndEmptyOptionsFail()
        {
            // SubCell.Default converts to Iptz coordinates that carry no sub-cell and comes back
            // as Default.
            var noSubCell = new Coordinates(1, 2, 3, SubCell.Default).ToIptzCoordinates();
            Assert.False(noSubCell.HasSubCellID);
            Assert.Equal(new Coordinates(1, 2, 3, SubCell.Default), noSubCell.ToTucsonCoordinates());
            var bottom = new Coordinates(-90, -30, 0.5, SubCell.Bottom).ToIptzCoordinates();
            Assert.Equal(CellID.BOTTOM, bottom.SubCellID);
            Assert.Equal(new Coordinates(-90, -30, 0.5, SubCell.Bottom), bottom.ToTucsonCoordinates());

            // Every layout has an Iptz member of the same name and converts back to itself.
            foreach (CellLayout layout in Enum.GetValues(typeof(CellLayout)))
            {
                Assert.Equal(layout.ToString(), layout.ToIptzCellLayout().ToString());
                Assert.Equal(layout, layout.ToIptzCellLayout().ToTucsonCellLayout());
            }

            var divider = new DividerValues(0.25, 0.4, true).ToIptzDividerValues().ToTucsonDividerValues();
            Assert.Equal((0.25, 0.4, true), (divider.PercentHeightOfDivider, divider.PercentToCenterOfDivider, divider.IsPositionDynamic));

            // An empty Option makes RequireOrFail throw the exception type it is given.
            await Assert.ThrowsAsync<ImmersivePtzException>(() => Task.FromResult(default(Option<Coordinates>)).RequireOrFail<Coordinates, ImmersivePtzException>());
        }

        /// <summary>Records the requests the rules lead to; all succeed but the first FailingSets positions.</summary>
        private sealed class Ops : ImmersivePtzOperations
        {
            public Ops() : base(new TileWithoutController()) { }

            public List<string> Calls { get; } = new List<string>();
            public int FailingSets { get; set; }

            public override async Task SetZoomUnderCellCoords(double xPercent, double yPercent, double zoomIncrement)
            {
                // The base runs first, so its range check throws before anything is recorded; y is
                // rounded to five places so the expected text can be written exactly.
                await base.SetZoomUnderCellCoords(xPercent, yPercent, zoomIncrement);
                Calls.Add(FormattableString.Invariant($"Zoom {xPercent} {Math.Round(yPercent, 5)} {zoomIncrement}"));
            }

            public override Task SetImmersivePositionIndicator(bool show)
            {
                Calls.Add($"Indicator {show}");
                // The base call still runs, because RestoreState later resends the value it keeps.
                return base.SetImmersivePositionIndicator(show);
            }

            public override Task<bool> SetCellLayout(CellLayout layout)
            {
                Calls.Add($"Layout {layout}");
                // This and SetAbsoluteCoords skip the base, so they need no controller.
                return Task.FromResult(true);
            }

            public override Task<bool> SetAbsoluteCoords(double x, double y, double z, SubCell subCell)
            {
                Calls.Add(FormattableString.Invariant($"Set {x} {y} {z} {subCell}"));
                // The post-decrement means that, with FailingSets at 2, the calls return false,
                // false and then true.
                return Task.FromResult(FailingSets-- <= 0);
            }
        }
    }
}

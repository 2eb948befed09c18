using vim;
using Xunit;

namespace Core.Tests
{
    // The user's placement of a model (its UnitTransform), as the project combines it with the CAD matrix.
    public class UnitTransformTests
    {
        [Fact]
        public void UserMatrixTurnsTheModelAboutItsOwnOriginThenMovesItToTheOrigin()
        {
            var ut = UnitTransform.DefaultValue;
            ut.Origin = new Vector3d(100, 0, 0);
            ut.rotationAngle = 90;

            var m = ut.GetUserMatrix();
            var origin = m.TransformPoint(new Vector3d(0, 0, 0));
            Assert.Equal(100, origin.x, 6);
            Assert.Equal(0, origin.y, 6);
            Assert.Equal(0, origin.z, 6);
            // a point 1 along the model's X is 1 from the placed origin, across X
            var p = m.TransformPoint(new Vector3d(1, 0, 0));
            Assert.Equal(100, p.x, 6);
            Assert.Equal(1, System.Math.Abs(p.y), 6);
        }

        [Fact]
        public void ModelWithAnEmptyPositioningListHasNoCadMatrix()
        {
            var ut = UnitTransform.DefaultValue;
            ut.positionings = new System.Collections.Generic.List<Positioning>();

            Assert.Null(ut.GetCadMatrix());
        }
    }
}

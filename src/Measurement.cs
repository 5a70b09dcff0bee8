namespace SPICE3PowerCalibrator
{
    /// <summary>
    /// One row of the calibration table: the target power in % of the laser power and the
    /// power measured for it in W. Setting either value flags the row as edited.
    /// </summary>
    public class Measurement
    {
        private double _Target;
        private double _Actual;

        public bool isEdited;

        public Measurement(double target, double actual)
        {
            Target = target;
            Actual = actual;
        }

        public Measurement(double target) : this(target, target)
        {
        }

        public Measurement(Measurement other) : this(other.Target, other.Actual)
        {
        }

        public double Target
        {
            get { return _Target; }
            set { _Target = value; isEdited = true; }
        }

        public double Actual
        {
            get { return _Actual; }
            set { _Actual = value; isEdited = true; }
        }
    }
}

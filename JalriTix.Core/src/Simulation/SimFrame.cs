namespace JalriTix.Core.Simulation;

/// <summary>One simulator tick: speed, longitudinal acceleration, curvature and heading,
/// the pose, the driver's controls, and the drivetrain and wheel speeds.</summary>
public readonly record struct SimFrame(double Time, double Distance, double Speed, double LongAccel, double Curvature, double Heading, double X, double Z, double Throttle, double Brake, double Steering, double Handbrake, double SlipDeg, int Gear, double Rpm, double RearWheelSpeed, double FrontWheelSpeed = double.NaN, double Clutch = 0.0)
{
	public double Front
	{
		get
		{
			if (!double.IsNaN(FrontWheelSpeed))
			{
				return FrontWheelSpeed;
			}
			return Speed;
		}
	}
}

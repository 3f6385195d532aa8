using System.Globalization;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
/// What one run says the player is sending the game. A run where the pedal never went the way the game
/// can see it says something the corners cannot — the game is gearing the pedal to its own setting, and
/// the fix is there, not on the stage. The run says what the player sent; whether the game can see the
/// difference is the application's question.
/// </summary>
public sealed record RunControls(
	string RunId,
	double? ThrottleMax,
	double? ThrottleMin,
	double ThrottleAboveSeconds,
	double? BrakeMax,
	double? BrakeMin,
	int BrakePresses,
	double? SteeringRest, // the wheel on straights at full throttle, the median weighted by time: the offset
	double SteeringSeconds);

/// <summary>One thing the setup check found worth saying, with the game's own name.</summary>
public sealed record ControlFinding(string Id, int Percent, string Message, string Fix, string Short);

/// <summary>
/// The setup check. Every runs the player has driven in one game go into one place, and the game—where
/// the game gears each pedal and has a sensitivity, so the same setting gives a different number under
/// two games—is the boundary. Nothing here touches the store or the wall clock; the run, and which game
/// it was driven in, are what it reads from.
/// </summary>
public static class Controls
{
	// Read what one run sent: how far each pedal went, the brake presses, and where the wheel rests
	// on straights.
	public static RunControls Read(Run run)
	{
		double? ThrottleMax = null, ThrottleMin = null, BrakeMax = null, BrakeMin = null;
		double ThrottleAbove = 0;
		int Presses = 0;
		int Count = run.Count;
		var Time = run[Ch.Time];
		double Step(int Index) => Index == 0 ? 0 : Math.Clamp(Time[Index] - Time[Index - 1], 0, ControlsTuning.MaxStep);
		var Throttle = run[Ch.Throttle];
		var Brake = run[Ch.Brake];
		var Steering = run[Ch.Steering];
		var Speed = run[Ch.Speed];
		var Lateral = run[Ch.LatG];
		bool ThrottleSent = Count > 0 && Throttle.Any(V => Math.Abs(V) > 0.0001f);
		bool BrakeSent = Count > 0 && Brake.Any(V => Math.Abs(V) > 0.0001f);
		if (ThrottleSent)
		{
			ThrottleMax = Throttle.Max();
			ThrottleMin = Throttle.Min();
			for (int I = 1; I < Count; I++)
			{
				if (Throttle[I] > ControlsTuning.ThrottleBusy)
				{
					ThrottleAbove += Step(I);
				}
			}
		}
		if (BrakeSent)
		{
			BrakeMax = Brake.Max();
			BrakeMin = Brake.Min();
			// A press is the brake rising 0.15 above its lightest; it counts again only after coming
			// back within 0.05 of it, so holding it on is one press.
			bool Down = false;
			bool Open = true;
			for (int I = 0; I < Count; I++)
			{
				double Frac = Brake[I] - BrakeMin!.Value;
				if (!Down && Open && Frac >= ControlsTuning.PressOn)
				{
					Presses++;
					Down = true;
					Open = false;
				}
				else if (Frac <= ControlsTuning.PressOff)
				{
					Down = false;
					Open = true;
				}
			}
		}

		double? SteeringRest = null;
		double SteeringSeconds = 0;
		if (Count > 0 && Steering.Any(V => Math.Abs(V) > 0.0001f) && SteeringChecks(run))
		{
			var Held = new List<(double Mean, double Weight)>();
			for (int I = 1; I < Count; I++)
			{
				if (Speed[I] * 3.6 < ControlsTuning.StraightKmh || Math.Abs(Lateral[I]) >= ControlsTuning.StraightG)
				{
					continue;
				}
				if (Throttle[I] < 0.8 || Brake[I] > (BrakeMin ?? 0) + 0.02)
				{
					continue;
				}
				double D = Step(I);
				if (D <= 0)
				{
					continue;
				}
				Held.Add((Steering[I], D));
				SteeringSeconds += D;
			}
			if (Held.Count > 0)
			{
				SteeringRest = WeightedMedian(Held);
			}
		}

		return new RunControls(
			run.Meta.Id,
			ThrottleMax,
			ThrottleMin,
			ThrottleAbove,
			BrakeMax,
			BrakeMin,
			Presses,
			SteeringRest,
			SteeringSeconds);
	}

	// Whether the run's steering channel carries a real reading; a run the map cannot be built from
	// counts as not.
	private static bool SteeringChecks(Run run)
	{
		try
		{
			var T = Trace.FromRun(run, 1f);
			var Curv = StageMap.Curvature(T);
			var Cs = StageMap.FindCorners(T, Curv, run.Meta.Pacenotes);
			return ChannelsSent.Of(run, T, Cs).Steering;
		}
		catch
		{
			return false;
		}
	}

	// The weighted median: the value the share of the seconds is on either side of, half each side.
	private static double WeightedMedian(List<(double Value, double Weight)> Values)
	{
		Values.Sort((A, B) => A.Value.CompareTo(B.Value));
		double Total = Values.Sum(V => V.Weight) / 2;
		double Seen = 0;
		foreach ((double Found, double W) in Values)
		{
			Seen += W;
			if (Seen >= Total)
			{
				return Found;
			}
		}
		return Values[^1].Value;
	}

	// The integer that finding and notice speak, so the same run reads the same in both.
	private static int Pct(double V) => (int)Math.Floor(V * 100 + 0.0001);

	// Judge one game's runs. Nothing driven in the game, nothing to say; otherwise each finding names
	// the game, and a check with no findings says the controls read in full.
	public static ControlsResult Judge(string game, string gameName, IReadOnlyList<RunControls> runs)
	{
		int N = runs.Count;
		if (N == 0)
		{
			return new ControlsResult(game, gameName, 0, null, Array.Empty<ControlFinding>(), "Drive a stage to check your controls.");
		}
		string Basis = N == 1 ? "from 1 run" : $"from your last {N} runs";
		var Findings = new List<ControlFinding>();
		// The pedal the game never sees reach you. The run says what the player sent; judging it is
		// the game's question, so the game's definition of how far down each pedal has to go is here.
		var Throttle = runs.Where(R => R.ThrottleMax is not null).ToList();
		if (Throttle.Count > 0)
		{
			double WideOpen = Throttle.Max(R => R.ThrottleMax!.Value);
			if (WideOpen < ControlsTuning.ThrottleFull && Throttle.Sum(R => R.ThrottleAboveSeconds) >= ControlsTuning.ThrottleBusySeconds)
			{
				int Pc = Pct(WideOpen);
				Findings.Add(new ControlFinding("throttle-not-full", Pc,
					$"Your throttle never passed {Pc}% in {gameName}. If you had it flat, the game is not getting full throttle.",
					"Calibrate the pedal in the game or in your pedal software.",
					"your throttle never reached full"));
			}
			double Released = Throttle.Min(R => R.ThrottleMin!.Value);
			if (Released > ControlsTuning.Released)
			{
				int Pc = Pct(Released);
				Findings.Add(new ControlFinding("throttle-not-released", Pc,
					$"Your throttle never dropped below {Pc}% in {gameName}. The game sees you on the throttle all the time.",
					"Calibrate the pedal, or add a small deadzone.",
					"your throttle never fully released"));
			}
		}
		// The brake the same way: it has to come all the way off, and reach near full once it has
		// been pressed often enough to tell.
		var Brake = runs.Where(R => R.BrakeMin is not null).ToList();
		if (Brake.Count > 0)
		{
			double Eased = Brake.Min(R => R.BrakeMin!.Value);
			if (Eased > ControlsTuning.Released)
			{
				int Pc = Pct(Eased);
				Findings.Add(new ControlFinding("brake-not-released", Pc,
					$"Your brake never dropped below {Pc}% in {gameName}. The brakes drag on every straight.",
					"Calibrate the pedal, or add a small deadzone.",
					"your brake never fully released"));
			}
			double Hard = Brake.Max(R => R.BrakeMax!.Value);
			if (Hard < ControlsTuning.BrakeHigh && Brake.Sum(R => R.BrakePresses) >= ControlsTuning.BrakePresses)
			{
				int Pc = Pct(Hard);
				Findings.Add(new ControlFinding("brake-never-high", Pc,
					$"Your brake never passed {Pc}% in {gameName}. If you were braking as hard as you can, the game is not getting full brake.",
					"Lower the pedal's maximum force in your pedal software, or calibrate it in the game.",
					"your brake never got near full"));
			}
		}
		// The wheel: its rest on straights, weighted by the seconds it was read over, and leaning the
		// same way on every run long enough to tell.
		var Steering = runs.Where(R => R.SteeringSeconds > 0).ToList();
		double Held = Steering.Sum(R => R.SteeringSeconds);
		if (Held >= ControlsTuning.SteeringSeconds)
		{
			double Rest = Steering.Sum(R => R.SteeringRest!.Value * R.SteeringSeconds) / Held;
			var Both = Steering.Where(R => R.SteeringSeconds >= ControlsTuning.SteeringRunSeconds).ToList();
			if (Math.Abs(Rest) >= 0.029999999 && Both.Count > 0 && Both.All(R => Math.Sign(R.SteeringRest!.Value) == Math.Sign(Rest) && R.SteeringRest!.Value != 0))
			{
				int Pc = Pct(Math.Abs(Rest));
				string Side = Rest < 0 ? "left" : "right";
				Findings.Add(new ControlFinding("steering-off-center", Pc,
					$"Your steering rests {Pc}% to the {Side} on straights in {gameName}.",
					"Center the wheel in your wheel software, then calibrate it in the game.",
					"your steering rests off center on straights"));
			}
		}
		string? Clean = Findings.Count > 0
			? null
			: N == 1
				? "Pedals and steering read in full over your last run."
				: $"Pedals and steering read in full over your last {N} runs.";
		return new ControlsResult(game, gameName, N, Basis, Findings, Clean);
	}

	// The one short message for fresh results: each game's findings in one sentence naming the game,
	// or null when nothing turned up.
	public static string? Notice(IEnumerable<ControlsResult> fresh)
	{
		var Says = fresh.Where(R => R.Findings.Count > 0).Select(R =>
		{
			var Named = R.Findings.Select(F => F.Short).ToList();
			string Listed = Named.Count == 1 ? Named[0] : string.Join(", ", Named.Take(Named.Count - 1)) + " and " + Named[^1];
			return char.ToUpper(Listed[0], CultureInfo.InvariantCulture) + Listed[1..] + " in " + R.GameName + ".";
		}).ToList();
		return Says.Count == 0 ? null : string.Join(" ", Says) + " See Setup check.";
	}
}

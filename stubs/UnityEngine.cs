/*
 * Stand-in for the game engine's part that the mod calls (the engine is not rebuilt): plain
 * vectors, angles and random numbers. Textures and shaders are names only; nothing is rendered.
 */
using System;

namespace UnityEngine;

public struct Vector3
{
	public float x, y, z;

	public Vector3(float x, float y, float z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static Vector3 zero => default;

	public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

	public Vector3 normalized => magnitude > 1E-05f ? new Vector3(x / magnitude, y / magnitude, z / magnitude) : zero;

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

	public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Vector2
{
	public float x, y;

	public Vector2(float x, float y)
	{
		this.x = x;
		this.y = y;
	}
}

public struct Color
{
}

public class Texture2D
{
	public string name;
}

public class Shader
{
}

public static class Mathf
{
	public const float Rad2Deg = 57.29578f;

	public static float Abs(float f) => Math.Abs(f);

	public static float Atan2(float y, float x) => MathF.Atan2(y, x);

	public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-44f);

	// The shortest signed turn from current to target, in (-180, 180].
	public static float DeltaAngle(float current, float target)
	{
		float delta = (target - current) % 360f;
		if (delta > 180f)
		{
			delta -= 360f;
		}
		else if (delta <= -180f)
		{
			delta += 360f;
		}
		return delta;
	}

	public static float MoveTowardsAngle(float current, float target, float maxDelta)
	{
		float delta = DeltaAngle(current, target);
		return Math.Abs(delta) <= maxDelta ? target : current + Math.Sign(delta) * maxDelta;
	}
}

public static class Random
{
	private static readonly System.Random random = new();

	public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
}

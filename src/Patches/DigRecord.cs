/*
 * Describes one terrain edit as a value that can be stored, replayed and sent: position, normal,
 * radius, mode, shape flag and height.
 */
using UnityEngine;

namespace Terraform.Patches;

public enum DigMode
{
    Surface = 0,
    UndergroundTunnel = 1,
    OpenHoleDeepen = 2,
    Raise = 3,
    Smooth = 4,
    Level = 5,
}

public struct DigRecord
{
    public Vector3 WorldPos;
    public Vector3 Normal;
    public float Radius;
    public DigMode Mode;
    public bool Square;
    public float Height;
}

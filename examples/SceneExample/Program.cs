// A short tour of Lorsara.Frontend4: scene loading and animated parameters, picking a mesh with
// a ray, and a main loop's clock. Usage: SceneExample.exe [scene.psg] [mesh.psm]
using System;
using System.IO;
using Lorsara.Frontend4.Psg;
using Lorsara.Frontend4.Utils;
using Lorsara.Frontend4.VecMath;

static class SceneExample
{
	static void Main(string[] args)
	{
		var here = AppDomain.CurrentDomain.BaseDirectory;
		var scene = Loader.LoadPsg(args.Length > 0 ? args[0] : Path.Combine(here, "sample.psg"));
		Console.WriteLine("Scene: {0} mesh(es)", scene.Meshes.Length);
		foreach (var time in new[] { 0.0, 0.5, 1.0, 2.0 })
		{
			Console.WriteLine("t = {0:0.0} s", time);
			PrintNode(scene.Root, Matrix4.Scaling(new Vector3(1, 1, 1)), time, "  ");
		}

		var mesh = Loader.LoadPsm(args.Length > 1 ? args[1] : Path.Combine(here, "struct.psm"));
		var solid = mesh.CreateSolid();
		var sphere = solid.ObjectSphere;
		Console.WriteLine("Mesh: {0} vertices, {1} triangles, bounding sphere {2} radius {3}", mesh.VertexCount, solid.TriangleCount, sphere.Center, sphere.Radius);
		var from = sphere.Center - new Vector3(0, 0, sphere.Radius * 2);
		Pick(solid, new Ray(from, new Vector3(0, 0, 1)), "towards the centre");
		Pick(solid, new Ray(from, new Vector3(0, 0, -1)), "away from it");

		// A main loop: the timer gives each frame's time, the counter averages the frame rate.
		var timer = new Timer();
		var fps = new FpsCounter(0.1);
		for (int frame = 0; frame < 30; frame++)
		{
			System.Threading.Thread.Sleep(10);
			timer.Update();
			foreach (var transform in scene.Root.Transforms) transform.Update(timer.Time);
			if (fps.Update(timer.Interval))
				Console.WriteLine("Frame {0} at {1:0.000} s: {2:0.0} fps", frame, timer.Time, fps.Fps);
		}
	}

	/// <summary>
	/// Updates a node's transforms to the time, then prints its world transform and its children's.
	/// </summary>
	static void PrintNode(Node node, Matrix4 parentWorld, double time, string indent)
	{
		var world = parentWorld;
		foreach (var transform in node.Transforms)
		{
			transform.Update(time);
			world = transform.Value * world;
		}
		Console.WriteLine("{0}{1}: origin at {2}, +X towards {3}", indent, node.Name,
			Vector3.TransformCoordinate(Vector3.Zero, world), Vector3.TransformCoordinate(new Vector3(1, 0, 0), world));
		foreach (var child in node.Children) PrintNode(child, world, time, indent + "  ");
	}

	static void Pick(Solid solid, Ray ray, string what)
	{
		float distance;
		if (solid.Intersects(ref ray, out distance))
			Console.WriteLine("Ray {0}: hit at distance {1}", what, distance);
		else
			Console.WriteLine("Ray {0}: miss", what);
	}
}

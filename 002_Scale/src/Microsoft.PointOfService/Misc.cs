namespace Microsoft.PointOfService
{
	/// <summary>
	/// Datos de la plataforma usados por ts_client (rutas de registro y drivers de 32/64 bits).
	/// </summary>
	public static class Misc
	{
		public static bool is64BitOperatingSystem => System.Environment.Is64BitOperatingSystem;

		/// <summary>
		/// False on 64-bit Windows when running as a 32-bit process.
		/// </summary>
		public static bool is64BitProcess => System.Environment.Is64BitProcess;
	}
}

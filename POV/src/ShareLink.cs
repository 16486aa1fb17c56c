/*
 * Immutable value holding a share URL, its expiry and an optional delete key.
 */
using System;

namespace POV
{
	/// <summary>
	/// As a record, two links with equal fields compare equal.
	/// </summary>
	public sealed record ShareLink(string Url, DateTime Expires, string DeleteKey = "");
}

/*
 * Reads the settings block, the bytes between HashToolConfiguration's start and end markers, from
 * the built TKHashTool.exe and from its client packer. It checks that the built tool is in master
 * mode and that the packer carries its libraries as compressed embedded resources. It then writes
 * a client preset into the packer's block, puts the block back into the bytes, and reads each
 * value the way client mode parses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using TKHashTool.ApplicationConfiguration;
using TKHashTool.Core;
using Xunit;

namespace TKHashTool.Tests {
	public class SettingsBlockTests {
		/// <summary>
		/// The test assembly must carry exactly one AssemblyMetadata entry keyed "AppDirectory";
		/// Single throws otherwise, so every test here fails without it.
		/// </summary>
		private static readonly string _appDirectory = typeof(SettingsBlockTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(p => p.Key == "AppDirectory").Value;

		private static byte[] _block(byte[] exe) {
			return ResourceEditor.GetSubData(exe, HashToolConfiguration.HashToolStartSettings, HashToolConfiguration.HashToolEndSettings);
		}

		[Fact]
		public void BuiltExeIsMasterAndGeneratesAClientThatReadsItsPresetBack() {
			Assert.Equal("False", ResourceEditor.GetLineString(_block(File.ReadAllBytes(Path.Combine(_appDirectory, "TKHashTool.exe"))), "IsUserMode"));

			// As _generateTool writes the client.
			var client = File.ReadAllBytes(Path.Combine(_appDirectory, "_hashTool_clientPacker.exe"));
			// The client runs alone: the libraries it needs are embedded in it.
			using (var pe = new PEReader(new MemoryStream(client))) {
				var metadata = pe.GetMetadataReader();
				var resources = metadata.ManifestResources.Select(p => metadata.GetString(metadata.GetManifestResource(p).Name)).ToList();
				Assert.Contains("costura.tokeilibrary.dll.compressed", resources);
				Assert.Contains("costura.libraries.dll.compressed", resources);
				Assert.Contains("costura.system.io.hashing.dll.compressed", resources);
			}
			var length = client.Length;
			var block = _block(client);
			// Forty entries per list make the stored values long; both go through
			// CleanStringToString so the later equality checks compare the form actually stored.
			var exclusions = HashToolConfiguration.CleanStringToString(string.Join(Environment.NewLine, Enumerable.Range(0, 40).Select(p => @"data\texture\excluded" + p + ".bmp")));
			var files = HashToolConfiguration.CleanStringToString(string.Join(",", Enumerable.Range(0, 40).Select(p => @"data\sprite\kept" + p + ".spr")));
			ResourceEditor.SetString("IsUserMode", block, "True");
			// The enum is stored as its byte value in decimal text and read back with byte.Parse
			// and a cast.
			ResourceEditor.SetString("ExploreMethod", block, ((byte) HashExploreMethod.ByUsingFixedPaths).ToString());
			// "1" is an index into HashToolConfiguration.Hashes, resolved back to the same
			// instance below.
			ResourceEditor.SetString("HashType", block, "1");
			ResourceEditor.SetString("CanBeHashedMoreThanOnce", block, true.ToString());
			ResourceEditor.SetString("StartsHashingAfterLoad", block, true.ToString());
			ResourceEditor.SetString("ExclusionList", block, exclusions);
			ResourceEditor.SetString("Extra", block, files);
			ResourceEditor.SetSubData(client, HashToolConfiguration.HashToolStartSettings, block);

			// As _loadSettings reads it in client mode.
			block = _block(client);
			// The block is patched in place: writing it back must not change the executable's
			// size.
			Assert.Equal(length, client.Length);
			Assert.True(bool.Parse(ResourceEditor.GetLineString(block, "IsUserMode")));
			Assert.Equal(HashExploreMethod.ByUsingFixedPaths, (HashExploreMethod) byte.Parse(ResourceEditor.GetLineString(block, "ExploreMethod")));
			Assert.Same(HashToolConfiguration.Hashes[1], HashToolConfiguration.Hashes[int.Parse(ResourceEditor.GetLineString(block, "HashType"))]);
			Assert.True(bool.Parse(ResourceEditor.GetLineString(block, "CanBeHashedMoreThanOnce")));
			Assert.True(bool.Parse(ResourceEditor.GetLineString(block, "StartsHashingAfterLoad")));
			Assert.Equal(exclusions, ResourceEditor.GetLineString(block, "ExclusionList"));
			// FileSizeLimit is never set here, so this checks the packer's own preset value is
			// ulong.MaxValue.
			Assert.Equal(ulong.MaxValue, ulong.Parse(ResourceEditor.GetLineString(block, "FileSizeLimit")));
			Assert.Equal(files, ResourceEditor.GetLineString(block, "Extra"));
		}
	}
}

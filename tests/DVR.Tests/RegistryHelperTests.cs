/*
 * Tests RegistryHelper against the real current-user registry. xUnit makes a new instance for each
 * test, so every test gets its own GUID-named subkey and a helper rooted there, and Dispose
 * removes that whole tree. Tests write through the helper, then check results with the helper's
 * own reads and counts or by opening the key directly.
 */
using System;
using DVR.Basics;
using Microsoft.Win32;
using Xunit;

namespace DVR.Tests
{
  /// <summary>
  /// Each test works below its own subkey of HKEY_CURRENT_USER\SOFTWARE and deletes it afterwards.
  /// </summary>
  public class RegistryHelperTests : IDisposable
  {
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so separate runs never share a key.
    /// </summary>
    private readonly string _subKey = @"SOFTWARE\DVR.Tests." + Guid.NewGuid().ToString("N");
    private readonly RegistryHelper _registry;

    public RegistryHelperTests()
    {
      _registry = new RegistryHelper(Registry.CurrentUser, _subKey);
    }

    public void Dispose()
    {
      // Passing false avoids an exception when a test never created the subkey or already deleted
      // it.
      Registry.CurrentUser.DeleteSubKeyTree(_subKey, false);
    }

    [Fact]
    public void WriteCreatesTheSubKeyAndStoresStringsIntsAndMultiStrings()
    {
      // The parent subkey does not exist yet either, so Write must create both levels; Dispose
      // still removes Deeper with the tree.
      _registry.SubKey = _subKey + @"\Deeper";
      Assert.True(_registry.Write("Text", "abc"));
      Assert.True(_registry.Write("Number", 42));
      Assert.True(_registry.Write("List", new[] { "one", "two" }));

      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_subKey + @"\Deeper"))
      {
        Assert.Equal("abc", key.GetValue("Text"));
        // An int is stored as a DWord, not as text.
        Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Number"));
        Assert.Equal(42, key.GetValue("Number"));
        Assert.Equal(new[] { "one", "two" }, key.GetValue("List"));
      }
    }

    [Fact]
    public void ReadGivesAStringTheFirstEntryOfAMultiStringAndNullForAMissingValue()
    {
      _registry.Write("Text", "abc");
      _registry.Write("List", new[] { "one", "two" });

      Assert.Equal("abc", _registry.Read("Text"));
      Assert.Equal("one", _registry.Read("List"));
      Assert.Null(_registry.Read("Missing"));
    }

    [Fact]
    public void ReadIntGivesADwordAndTheDefaultForAStringOrAMissingValue()
    {
      _registry.Write("Number", 42);
      _registry.Write("Text", "42");

      Assert.Equal(42, _registry.ReadInt("Number", -1));
      // The string "42" is not parsed, so the default comes back.
      Assert.Equal(-1, _registry.ReadInt("Text", -1));
      Assert.Equal(-1, _registry.ReadInt("Missing", -1));
    }

    [Fact]
    public void SetExistingIntSetsAnIntInAnExistingKeyAndWritesNothingElse()
    {
      // Mono keeps an opened key's values in the process, so the key is read only afterwards.
      _registry.Write("Text", "abc");

      Assert.True(_registry.SetExistingInt("Number", 42));
      Assert.True(_registry.SetExistingInt("Other", "not an int"));

      Assert.Equal(42, _registry.ReadInt("Number", -1));
      // Two values means only Text and Number exist, so the non-int call stored nothing.
      Assert.Equal(2, _registry.ValueCount());
    }

    [Fact]
    public void DeleteKeyRemovesAValueAndFailsForAMissingOne()
    {
      _registry.Write("Text", "abc");

      Assert.True(_registry.DeleteKey("Text"));
      Assert.Equal(0, _registry.ValueCount());
      Assert.False(_registry.DeleteKey("Text"));
    }

    [Fact]
    public void DeleteSubKeyTreeRemovesTheSubtreeAndTakesAMissingSubKeyAsDone()
    {
      // A second helper adds a nested child, so deletion must remove a real subtree.
      new RegistryHelper(Registry.CurrentUser, _subKey + @"\Child").Write("Text", "abc");

      Assert.True(_registry.DeleteSubKeyTree());
      Assert.Null(Registry.CurrentUser.OpenSubKey(_subKey));
      // A second call on the now missing subkey still reports success.
      Assert.True(_registry.DeleteSubKeyTree());
    }

    [Fact]
    public void SubKeyCountAndValueCountCountAndGiveZeroForAMissingSubKey()
    {
      Assert.Equal(0, _registry.SubKeyCount());
      Assert.Equal(0, _registry.ValueCount());

      _registry.Write("Text", "abc");
      _registry.Write("Number", 1);
      new RegistryHelper(Registry.CurrentUser, _subKey + @"\Child").Write("Text", "abc");

      Assert.Equal(1, _registry.SubKeyCount());
      // Child counts as one subkey, and its value is not counted among the parent's values.
      Assert.Equal(2, _registry.ValueCount());
    }
  }
}

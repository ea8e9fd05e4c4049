/*
 * Checks Cryptor's reversible encryption and salted password hashes, the rights lookups of
 * RoleFunctionGrid, and the security-answer check of UserQandA. All of it runs on in-memory values
 * and tables, with no database.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void EncryptedTextDecryptsToTheOriginal()
        {
            var encrypted = Cryptor.Encrypt("user@example.org;2026-12-14");

            Assert.NotEqual("user@example.org;2026-12-14", encrypted);
            Assert.Equal("user@example.org;2026-12-14", Cryptor.Decrypt(encrypted));
            // The two-argument overloads take an explicit key, and the same key must be passed to
            // decrypt.
            Assert.Equal("secret", Cryptor.Decrypt(Cryptor.Encrypt("secret", "0123456789abcdef"), "0123456789abcdef"));
            // An empty input stays empty and is not encrypted.
            Assert.Equal("", Cryptor.Encrypt(""));
        }

        [Fact]
        public void PasswordHashIsVerifiedOnlyWithTheRightPassword()
        {
            var hash = Cryptor.OneWayEncription("Pa55word!");

            // Two hashes of the same password differ, so each hash carries its own random salt.
            Assert.NotEqual(hash, Cryptor.OneWayEncription("Pa55word!"));
            Assert.True(Cryptor.VerifyPassword(hash, "Pa55word!"));
            Assert.False(Cryptor.VerifyPassword(hash, "pa55word!"));
            Assert.False(Cryptor.VerifyPassword(null, "Pa55word!"));
            // With isPasswordHashed true, the second argument is taken as a stored hash, and equal
            // hashes verify.
            Assert.True(Cryptor.VerifyPassword(hash, hash, isPasswordHashed: true));

            // The hash is not one of 1000 iterations any more, and a stored hash of 1000 iterations (version 0) still verifies.
            byte[] bytes = System.Convert.FromBase64String(hash), salt = new byte[16];
            // The hash layout used here is one version byte, 16 salt bytes from offset 1, and 32
            // key bytes from offset 17, 49 bytes in all.
            System.Array.Copy(bytes, 1, salt, 0, 16);
            byte[] weak = new System.Security.Cryptography.Rfc2898DeriveBytes("Pa55word!", salt, 1000).GetBytes(32);
            Assert.NotEqual(weak, bytes.Skip(17));
            // A 49-byte array leaves byte 0 at zero, the version the 1000-iteration hash is stored
            // under.
            byte[] stored = new byte[49];
            System.Array.Copy(salt, 0, stored, 1, 16);
            System.Array.Copy(weak, 0, stored, 17, 32);
            Assert.True(Cryptor.VerifyPassword(System.Convert.ToBase64String(stored), "Pa55word!"));
        }

        [Fact]
        public void RoleFunctionGridAnswersRightsByIdAndShortcut()
        {
            var table = new DataTable();
            foreach (var column in new[] { "fun_description", "fun_shortcut", "fun_id", "r1", "r2" })
            {
                table.Columns.Add(column);
            }
            // The first two rows are headers, giving each role column's id (r1 is 10, r2 is 20)
            // and shortcut. Rows after them are functions, whose role cells hold "1" or "0" for
            // the right.
            table.Rows.Add("", "", "", "10", "20");
            table.Rows.Add("", "", "", "ADMIN", "LEARNER");
            table.Rows.Add("Edit items", "OUItems", "7", "1", "0");
            table.Rows.Add("Reports", "ReportFunctions", "8", "0", "1");
            var dataSet = new DataSet();
            dataSet.Tables.Add(table);

            var grid = new RoleFunctionGrid(dataSet);

            Assert.True(grid.GetRightByRoleIDAndFunctionID(10, 7));
            Assert.False(grid.GetRightByRoleIDAndFunctionID(20, 7));
            Assert.True(grid.GetRightByRoleIDAndFunctionShortcut(20, "ReportFunctions"));
            Assert.False(grid.GetRightByRoleIDAndFunctionShortcut(10, "Unknown"));
            // An unknown shortcut gives function id -1.
            Assert.Equal(-1, grid.FunctionId("Unknown"));
            Assert.Equal("LEARNER", grid.m_rRoleIDToShortcut[20]);
        }

        [Fact]
        public void SecurityAnswerIsCheckedIgnoringCase()
        {
            var table = new DataTable();
            table.Columns.Add("intUserCn", typeof(int));
            table.Columns.Add("PasswordQuestion");
            table.Columns.Add("PasswordAnswer");
            table.Rows.Add(42, "First pet?", "Rex");

            var qanda = new UserQandA(table);

            Assert.Equal(42, qanda.UserId);
            Assert.True(qanda.CheckAnswer("rex"));
            Assert.False(qanda.CheckAnswer("Max"));
            Assert.False(new UserQandA(null).CheckAnswer("rex"));
        }
    }
}

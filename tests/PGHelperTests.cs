/*
 * Integration tests that put PostgreSQL sequences into known states, run PGHelper.ResequenceTables
 * over an SSH connection, then read each sequence back as "last_value:is_called". They check that
 * every sequence was restarted one past its last value. A second class checks how
 * ArgHelper.GetArgs splits "-key:value" arguments. Sql opens a new connection on each call.
 */
using System;
using Npgsql;
using Renci.SshNet.Common;
using resequence_pgsql;
using Xunit;

namespace tests;

// Runs against the SSH server and PostgreSQL that .ci/run sets up on this machine. The tests that
// run ResequenceTables stay in this class, so that xunit never runs two at once.
public class PGHelperTests
{
    private static string Sql(string sql, string name = "", int calls = 0)
    {
        using var conn = new NpgsqlConnection("Host=127.0.0.1;Port=5432;Username=dbadmin;Password=<password>;Database=cm");
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("name", name);
        cmd.Parameters.AddWithValue("calls", calls);
        return Convert.ToString(cmd.ExecuteScalar()) ?? "";
    }

    private static void MakeSequence(string name, string start, int calls)
    {
        Sql($"DROP SEQUENCE IF EXISTS {name}; CREATE SEQUENCE {name} START {start};");
        // nextval runs once per row of the series, so calls=0 leaves the sequence never called,
        // sitting at its start value.
        Sql("SELECT nextval(@name::regclass) FROM generate_series(1, @calls)", name, calls);
    }

    /// <summary>
    /// Reads the sequence relation directly, giving text such as "4:false".
    /// </summary>
    private static string State(string name) => Sql($"SELECT last_value || ':' || is_called FROM {name}");

    [Fact]
    public void StartWithOptionsRestartsEverySequenceAtLastValuePlusOne()
    {
        MakeSequence("aaa_big", "3000000000", 1);
        MakeSequence("res_used", "1", 3);
        MakeSequence("res_new", "1", 0);
        // This name contains a doubled quote inside quotes, so the resequencing has to handle
        // quoted identifiers.
        MakeSequence("\"res_\"\"quoted\"", "1", 1);

        ArgSimple simple = ArgHelper.GetArgs(new[] { "-ip:127.0.0.1", "-u:dbadmin", "-pwd:<password>", "-lip:127.0.0.1", "-p:5432", "-db:cm" });
        using (var helper = new PGHelper(simple.ip, simple.un, simple.pwd, simple.lip, simple.port, simple.db))
            helper.ResequenceTables();

        Assert.Equal("3000000001:false", State("aaa_big"));
        // res_used started at 1 and was called 3 times, so its last value is 3. Restarting at 4
        // leaves last_value 4 with is_called false.
        Assert.Equal("4:false", State("res_used"));
        Assert.Equal("2:false", State("res_new"));
        Assert.Equal("2:false", State("\"res_\"\"quoted\""));
    }

    [Fact]
    public void StartWithNoArgumentsUsesTheDefaultsWithTheHostSetting()
    {
        // The environment variable stays set for the rest of the test process.
        Environment.SetEnvironmentVariable("PGHELPER_IP", "127.0.0.1");
        MakeSequence("res_default", "1", 2);

        using (var helper = new PGHelper())
            helper.ResequenceTables();

        Assert.Equal("3:false", State("res_default"));
    }

    [Fact]
    public void WrongPasswordFailsTheSshLogin()
    {
        Assert.Throws<SshAuthenticationException>(() => new PGHelper("127.0.0.1", "dbadmin", "wrong", "127.0.0.1", 5432, "cm"));
    }
}

public class ArgHelperTests
{
    [Fact]
    public void GetArgsFollowsItsRules()
    {
        // "-pwd:a:b" keeps "a:b", so only the first colon splits. "-x" matches no field, and
        // fields that are never set stay null or 0.
        ArgSimple simple = ArgHelper.GetArgs(new[] { "-pwd:a:b", "-x:y", "-db:cm" });

        Assert.Equal("a:b", simple.pwd);
        Assert.Equal("cm", simple.db);
        Assert.Null(simple.ip);
        Assert.Null(simple.un);
        Assert.Null(simple.lip);
        Assert.Equal(0, simple.port);
        // An argument with no colon throws.
        Assert.Throws<IndexOutOfRangeException>(() => ArgHelper.GetArgs(new[] { "-u" }));
    }
}

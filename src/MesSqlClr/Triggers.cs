/*
 * Runs inside SQL Server after inserts or updates on C_CommonInfo, over the caller's own
 * connection, and moves each plain SMTP password in the affected rows into an encrypted column,
 * clearing the plain one.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

public class Triggers
{
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "C_CommonInfo_insert_update", Target = "dbo.C_CommonInfo", Event = "FOR INSERT, UPDATE")]
    public static void C_CommonInfo_insert_update()
    {
       //対象レコードを取得する
        SqlConnection cn = new SqlConnection("context connection=true");
        cn.Open();
        SqlCommand cmd = new SqlCommand("SELECT c.ID FROM C_CommonInfo c, inserted i WHERE c.ID = i.ID", cn);
        // ExecuteScalar gives null when the statement affected no rows, so the trigger stops
        // before updating anything.
        object objID = cmd.ExecuteScalar();

        if (objID == null || objID is System.DBNull) return;

        //暗号化処理
        cmd.CommandText = "UPDATE C_CommonInfo SET InputSMTPPassWord = NULL, CodedSMTPPassWord = EncryptByPassPhrase('ENCRYPTION_PASSPHRASE_PLACEHOLDER', InputSMTPPassWord) ";
        cmd.CommandText += "WHERE InputSMTPPassWord IS NOT NULL AND ID IN (SELECT ID FROM inserted)";
        cmd.ExecuteNonQuery();
    }
};

using System.Data;
using System.Data.SqlClient;

namespace SQLDBManager
{
    public class QueryExecution
    {
        private string _connectionstring;

        public QueryExecution(string connectionstring)
        {
            _connectionstring = connectionstring;
        }

        // Each call opens its own connection, so one opened inside a TransactionScope enlists in it.
        public DataTable fn_ExecuteTable(string sql, params SqlParameter[] parameters)
        {
            DataTable dt = new DataTable();
            using (SqlConnection con = new SqlConnection(_connectionstring))
            using (SqlDataAdapter da = new SqlDataAdapter(sql, con))
            {
                da.SelectCommand.Parameters.AddRange(parameters);
                da.Fill(dt);
            }
            return dt;
        }

        // Returns the first value of the first row as text, or "" for NULL or no row.
        public string fn_ExecuteScalor(string sql)
        {
            using (SqlConnection con = new SqlConnection(_connectionstring))
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                con.Open();
                object _value = cmd.ExecuteScalar();
                return _value == null ? "" : _value.ToString();
            }
        }

        public void fn_ExecuteQuery(string sql)
        {
            using (SqlConnection con = new SqlConnection(_connectionstring))
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}

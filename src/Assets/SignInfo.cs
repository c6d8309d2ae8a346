/*
 * Serializable signing details holding a team id.
 */
using System;

namespace Blocks
{
    [Serializable]
    public class SignInfo
    {
        public string team_id;
    }
}

// Stand-in for the types of the Paliz Tiam access-control SDK (Paliz.Sdk.Tiam) that TiamService uses: users, device
// information, passages and the user-list reader. They travel as JSON in the line protocol of SDKTiam.cs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Paliz.Sdk.Tiam
{
    public enum IdentificationType
    {
        Invalid,
        Password,
        Card,
        Finger0,
        Finger1,
        Finger2,
        Finger3,
        Finger4,
        Finger5,
        Finger6,
        Finger7,
        Finger8,
        Finger9,
        Face
    }

    public enum VerifyMode
    {
        Invalid
    }

    public enum SystemLogType
    {
        Information,
        Connection,
        DeviceLog
    }

    public class User
    {
        public User(long userId, IdentificationType identificationType)
        {
            UserID = userId;
            IdentificationType = identificationType;
        }

        [JsonConstructor]
        public User(byte[] face, byte[] finger, int? password, long? card, long userId, string name, string dept, bool admin, bool enable, VerifyMode verifyMode, IdentificationType identificationType)
            : this(userId, identificationType)
        {
            Face = face;
            Finger = finger;
            Password = password;
            Card = card;
            Name = name;
            Dept = dept;
            Admin = admin;
            Enable = enable;
            VerifyMode = verifyMode;
        }

        public byte[] Face { get; set; }
        public byte[] Finger { get; set; }
        public int? Password { get; set; }
        public long? Card { get; set; }
        public long UserID { get; set; }
        public string Name { get; set; }
        public string Dept { get; set; }
        public bool Admin { get; set; }
        public bool Enable { get; set; }
        public VerifyMode VerifyMode { get; set; }
        public IdentificationType IdentificationType { get; set; }
    }

    public class DeviceInfo
    {
        public string ModelName { get; set; }
        public int TrafficCount { get; set; }
        public int MaxTrafficStorage { get; set; }
        public int NewTrafficCount { get; set; }
        public int UserCount { get; set; }
        public int MaxUserStorage { get; set; }
    }

    public interface ITraffic
    {
        long UserID { get; }
        string Message { get; set; }
        bool Access { get; set; }
        IDevice Device { get; }
    }

    internal sealed class Traffic : ITraffic
    {
        public long UserID { get; set; }
        public string Message { get; set; }
        public bool Access { get; set; }
        public IDevice Device { get; set; }
    }

    /// <summary>The users of a device; the device sends its whole list in one answer, so reading it never waits.</summary>
    public class UserListReader
    {
        private readonly IEnumerator<User> _users;

        internal UserListReader(IEnumerable<User> users)
        {
            _users = users.GetEnumerator();
        }

        public bool IsAwaitable => false;

        public User Current => _users.Current;

        public bool MoveNext() => _users.MoveNext();

        public TaskAwaiter<bool> GetAwaiter() => Task.FromResult(MoveNext()).GetAwaiter();
    }
}

namespace Evvilio.Models;

/// <summary>Body of api/User/AddFriendRequest and DeleteFriend.</summary>
public class AddNewFriendRequest
{
    public string USERID { get; set; }
}

/// <summary>Body of api/User/AddFriendRequestByName.</summary>
public class AddNewFriendRequestName
{
    public string userName { get; set; }
}

/// <summary>Body of api/Support/SendMail.</summary>
public class Support
{
    public string Name { get; set; }
    public string Email { get; set; }
    public string Message { get; set; }
}

/// <summary>What the hub's Hello names: this connection and its user.</summary>
public class UserHub
{
    public string ConnectionId { get; set; }
    public string UserID { get; set; }
}

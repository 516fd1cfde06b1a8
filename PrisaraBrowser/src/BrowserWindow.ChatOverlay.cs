/*
 * Builds the chat overlay as a hidden grid. A dimmed backdrop sits beneath a centred card holding
 * a title bar and a content area. The content area stacks a sign-in form and a room view in the
 * same cell, and hides the room view, so the form shows first. Buttons and Enter keys hand off to
 * the sign-in, register, guest, send, copy, reconnect, sign-out and close methods. The input, list
 * and panel fields filled here are read and updated by those methods, so this method must run
 * before any of them touch the fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Prisara.Core;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    private Grid BuildChatOverlay()
    {
        StyleInput(_chatUsername,"freechat username");
        _chatUsername.Height=36;
        StyleInput(_chatPin,"freechat PIN");
        _chatPin.PasswordChar='●';_chatPin.Height=36;
        // Pressing Enter in the PIN box signs in through the same ChatSignIn path as the SIGN IN
        // button.
        _chatPin.KeyDown+=(_,e)=>{ if(e.Key==Avalonia.Input.Key.Enter) ChatSignIn(); };
        _chatError.FontSize=10.5;_chatError.Foreground=C(Red);_chatError.TextWrapping=TextWrapping.Wrap;
        var signIn=Btn("SIGN IN",ChatSignIn,true);
        var register=Btn("CREATE ACCOUNT",ChatRegister,false);
        var guest=Btn("GUEST",ChatGuest,false);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=7,
            HorizontalAlignment=HorizontalAlignment.Center};
        actions.Children.Add(signIn);actions.Children.Add(register);actions.Children.Add(guest);
        // Existing children are cleared first, so rebuilding the overlay does not add the form
        // controls a second time.
        _chatAuthPanel.Children.Clear();
        _chatAuthPanel.Width=430;_chatAuthPanel.HorizontalAlignment=HorizontalAlignment.Center;
        _chatAuthPanel.VerticalAlignment=VerticalAlignment.Center;
        _chatAuthPanel.Children.Add(T("PINWHEEL FREECHAT",16,Text,bold:true));
        _chatAuthPanel.Children.Add(T("Same encrypted room as freechat.example/pinwheel-freechat. Messages are PNGs sealed with ML-KEM-1024 + AES-256-GCM; the server relays ciphertext it cannot read.",10.5,Muted));
        _chatAuthPanel.Children.Add(T("USERNAME",8.5,Accent,bold:true));_chatAuthPanel.Children.Add(_chatUsername);
        _chatAuthPanel.Children.Add(T("PIN · 4+ characters",8.5,Accent,bold:true));_chatAuthPanel.Children.Add(_chatPin);
        _chatAuthPanel.Children.Add(actions);_chatAuthPanel.Children.Add(_chatError);
        _chatAuthPanel.Children.Add(T("Sign in or create an account once. Your PIN is stored only inside the encrypted local profile so the room can reconnect after you unlock the browser.",9,Muted));

        _chatIdentity.FontSize=10;_chatIdentity.Foreground=C(Text);
        _chatIdentity.FontFamily=Mono;
        _chatRoomStatus.FontSize=9;_chatRoomStatus.Foreground=C(Muted);_chatRoomStatus.TextWrapping=TextWrapping.Wrap;
        StyleInput(_chatInput,"message the room…");_chatInput.MaxLength=600;_chatInput.Height=38;
        // Enter sends through SendChatMessage, the same path as the SEND button; MaxLength caps a
        // typed message at 600 characters.
        _chatInput.KeyDown+=(_,e)=>{if(e.Key==Avalonia.Input.Key.Enter) SendChatMessage(); };
        var send=Btn("SEND",SendChatMessage,true);send.Height=38;
        var copy=Btn("COPY ID",CopyChatId,false);
        var reconnect=Btn("RECONNECT",()=>ConnectChatAsync(),false);
        var signout=Btn("SIGN OUT",SignOutChat,false);
        copy.Height=26;reconnect.Height=26;signout.Height=26;
        // The "*,Auto" columns give the identity and status text all the width left over after the
        // three header buttons.
        var header=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto")};
        var idStack=new StackPanel{Spacing=3};idStack.Children.Add(_chatIdentity);idStack.Children.Add(_chatRoomStatus);
        header.Children.Add(idStack);
        var headerActions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=6,VerticalAlignment=VerticalAlignment.Top};
        headerActions.Children.Add(copy);headerActions.Children.Add(reconnect);headerActions.Children.Add(signout);
        Grid.SetColumn(headerActions,1);header.Children.Add(headerActions);
        _chatMessagesScroll.Content=_chatMessages;
        _chatMessagesScroll.VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        // With horizontal scrolling disabled, the message list is held to the viewport width
        // instead of growing sideways.
        _chatMessagesScroll.HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        _chatMessagesScroll.Padding=new Thickness(0,6,8,6);
        var sendRow=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),ColumnSpacing=7};
        sendRow.Children.Add(_chatInput);
        Grid.SetColumn(send,1);sendRow.Children.Add(send);
        // The "Auto,*,Auto" rows pin the header to the top and the send row to the bottom, and let
        // the message scroller take the height between them.
        var left=new Grid{RowDefinitions=new RowDefinitions("Auto,*,Auto"),RowSpacing=9,Margin=new Thickness(16,14,10,14)};
        left.Children.Add(header);
        Grid.SetRow(_chatMessagesScroll,1);left.Children.Add(_chatMessagesScroll);
        Grid.SetRow(sendRow,2);left.Children.Add(sendRow);

        // Member and blocked-ID lists are cleared before they are re-added to the sidebar, for the
        // same rebuild reason as the sign-in panel.
        _chatMembers.Children.Clear();_chatBlockedList.Children.Clear();
        var right=new StackPanel{Spacing=8};
        right.Children.Add(T("IN THIS ROOM",8.5,Accent,bold:true));
        right.Children.Add(_chatMembers);
        right.Children.Add(T("BLOCKED IDS · CHAT HIDDEN + NOT SENT",8.5,Amber,bold:true));
        right.Children.Add(_chatBlockedList);
        var rightScroll=new ScrollViewer{Content=right,
            VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
        var sidebar=new Border{Background=C("#0b131c"),BorderBrush=C(Line),BorderThickness=new Thickness(1,0,0,0),
            Padding=new Thickness(12,14,12,14),Child=rightScroll};

        _chatRoomPanel.Children.Clear();
        // The room view splits into a flexible message column and a fixed 250-pixel sidebar; for
        // example, inside the 900-pixel card the sidebar keeps 250 and the messages get the rest.
        _chatRoomPanel.ColumnDefinitions=new ColumnDefinitions("*,250");
        _chatRoomPanel.Children.Add(left);
        Grid.SetColumn(sidebar,1);
        _chatRoomPanel.Children.Add(sidebar);
        // The room view starts hidden, so the sign-in panel in the same cell is what shows until
        // other code swaps their visibility.
        _chatRoomPanel.IsVisible=false;

        // Neither child gets a row or column, so the sign-in panel and the room view overlap in
        // one cell and only visibility decides which appears.
        var content=new Grid();content.Children.Add(_chatAuthPanel);content.Children.Add(_chatRoomPanel);
        var close=Btn("CLOSE",CloseChatOverlay,false);close.Height=26;
        var titleBar=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),Margin=new Thickness(16,12,16,10)};
        var titleText=new StackPanel{Spacing=2};
        titleText.Children.Add(T("FREECHAT · PINWHEEL PROTOCOL",12,Accent,bold:true));
        titleText.Children.Add(T("ML-KEM-1024 · AES-256-GCM · images only",8.5,Muted));
        titleBar.Children.Add(titleText);Grid.SetColumn(close,1);titleBar.Children.Add(close);
        var body=new Grid{RowDefinitions=new RowDefinitions("Auto,*")};
        body.Children.Add(titleBar);Grid.SetRow(content,1);body.Children.Add(content);
        var card=new Border{Background=C(Panel2),BorderBrush=C("#3a5570"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),
            Width=900,Height=640,MaxHeight=760,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Child=body};
        // The overlay is returned hidden; the caller has to make it visible to open the chat.
        var grid=new Grid();grid.IsVisible=false;
        // The backdrop is added first, so it fills the cell behind the card and covers the window
        // content beneath the overlay.
        grid.Children.Add(new Border{Background=C("#dd05070a")});
        grid.Children.Add(card);
        return grid;
    }
}

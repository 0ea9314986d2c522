/*
 * Lets the user rename, reorder and remove directory bookmarks while working on a private copy,
 * which the caller reads back through Items once the dialog closes. Every edit changes the working
 * list and then rebinds the list box to a fresh array snapshot, so the display always matches the
 * list. A shared loading flag is set during each programmatic update so that the selection and
 * text handlers ignore the events those updates raise.
 */
using System.Windows;
using System.Windows.Controls;
using RalteLio.Persistence;

namespace RalteLio.Desktop;

internal sealed class FavoritesDialog:Window{
	private readonly List<DirectoryBookmark> _items;
	/// <summary>
	/// Each read returns a new array, so callers cannot change the working list.
	/// </summary>
	public IReadOnlyList<DirectoryBookmark> Items=>_items.ToArray();

	public FavoritesDialog(IEnumerable<DirectoryBookmark> items){
		// Copying the input means the caller's sequence is never modified by the edits.
		_items=items.ToList();
		Title="管理收藏";Width=560;Height=460;ResizeMode=ResizeMode.NoResize;ShowInTaskbar=false;
		var panel=DialogUi.Panel(this);
		ListBox list=new(){Height=210,DisplayMemberPath=nameof(DirectoryBookmark.DisplayName)};
		Grid listContainer=new();
		TextBlock empty=new(){Text="暂无收藏，可在目录栏收藏当前目录。",TextWrapping=TextWrapping.Wrap,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center,Margin=new Thickness(20),IsHitTestVisible=false};
		listContainer.Children.Add(list);
		// The hint sits in the same grid cell on top of the list, and because it ignores hit
		// testing, clicks still reach the list.
		listContainer.Children.Add(empty);
		panel.Children.Add(listContainer);
		TextBox name=new(){MaxLength=100};
		DialogUi.Add(panel,"收藏名称",name);
		TextBlock path=new(){TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(0,6,0,0)};
		panel.Children.Add(path);
		StackPanel buttons=new(){Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0,10,0,0)};
		Button up=new(){Content="上移"},down=new(){Content="下移"},remove=new(){Content="移除",ToolTip="仅移除收藏，不删除目录"};
		buttons.Children.Add(up);buttons.Children.Add(down);buttons.Children.Add(remove);
		panel.Children.Add(buttons);
		bool loading=false;
		void Refresh(){
			// The bounds check covers the -1 selection of an empty list.
			var selected=list.SelectedIndex;var item=selected>=0&&selected<_items.Count?_items[selected]:null;
			loading=true;name.Text=item?.Name??"";name.IsEnabled=item is not null;path.Text=item?.Path??"";path.ToolTip=item?.Path;
			// With three items and index 2 selected, Down is disabled and Up is enabled.
			up.IsEnabled=item is not null&&selected>0;down.IsEnabled=item is not null&&selected<_items.Count-1;remove.IsEnabled=item is not null;
			empty.Visibility=_items.Count==0?Visibility.Visible:Visibility.Collapsed;
			loading=false;
		}
		void Load(int index){
			// Clearing ItemsSource first forces a full rebind. The clamp keeps selection valid:
			// removing index 2 of three items calls Load(2), which selects index 1.
			loading=true;list.ItemsSource=null;list.ItemsSource=_items.ToArray();list.SelectedIndex=_items.Count==0?-1:Math.Clamp(index,0,_items.Count-1);loading=false;
			Refresh();
		}
		list.SelectionChanged+=(_,_)=>{if(!loading)Refresh();};
		name.TextChanged+=(_,_)=>{
			if(loading||list.SelectedIndex<0)return;int index=list.SelectedIndex;
			string value=name.Text;int caret=name.CaretIndex;
			// A blank or whitespace-only name is stored as null. Any other name is trimmed.
			_items[index]=_items[index] with{Name=string.IsNullOrWhiteSpace(value)?null:value.Trim()};
			// Rebinding shows the new name, and the guard stops Refresh from overwriting the box.
			loading=true;list.ItemsSource=null;list.ItemsSource=_items.ToArray();list.SelectedIndex=index;
			// Restoring the untrimmed text and the caret position lets the user keep typing where
			// they were.
			name.Text=value;name.CaretIndex=Math.Min(caret,value.Length);loading=false;
		};
		void Move(int delta){
			int index=list.SelectedIndex,target=index+delta;
			if(index<0||target<0||target>=_items.Count)return;
			(_items[target],_items[index])=(_items[index],_items[target]);
			Load(target);
		}
		up.Click+=(_,_)=>Move(-1);down.Click+=(_,_)=>Move(1);
		remove.Click+=(_,_)=>{
			int index=list.SelectedIndex;if(index<0)return;
			// The item that moves into the removed slot becomes selected, or the new last item if
			// the end was removed.
			_items.RemoveAt(index);Load(index);
		};
		DialogUi.Buttons(panel,this,"取消修改").Click+=(_,_)=>DialogResult=true;
		Load(0);
	}
}

using System.Net.Http.Json;
using FenveTra.Contracts;
namespace FenveTra.Desktop;
public sealed partial class DashboardForm:Form{
private async Task EditProjectAsync(ProjectDto? existing){
 using Form dialog=new(){Text=existing==null?"Nouveau projet":"Modifier le projet",StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,ClientSize=new(560,480),MaximizeBox=false,MinimizeBox=false,BackColor=Color.White};
 TableLayoutPanel grid=new(){Dock=DockStyle.Fill,Padding=new(20),ColumnCount=1,RowCount=8,BackColor=Color.White};
 // The eight heights pair with RowCount=8: a label row, then its field row, with the description
 // row taller.
 foreach(int h in new[]{24,36,24,105,24,36,24,36})grid.RowStyles.Add(new(SizeType.Absolute,h));
 TextBox name=new(){Dock=DockStyle.Fill,Text=existing?.Name??string.Empty,MaxLength=120,PlaceholderText="Ex. Assurance cyber PME"};
 TextBox description=new(){Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=existing?.Description??string.Empty,MaxLength=2000,PlaceholderText="Objectif, périmètre et résultat attendu"};
 ComboBox status=new(){Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};List<ProjectStatus> statusChoices=[];
 // A new project can only start as Draft. For an existing one, a null workflow response falls back
 // to ProjectWorkflowDefaults rather than leaving the stage list empty.
 if(existing==null){statusChoices.Add(ProjectStatus.Draft);status.Items.Add("Brouillon");status.SelectedIndex=0;}
 else{ProjectWorkflowDto workflow;try{workflow=await _api.GetAsync<ProjectWorkflowDto>("api/projects/workflow",CancellationToken.None)??ProjectWorkflowDefaults.Create();}catch(Exception exception){_logger.Error(exception,"Lecture du workflow projet impossible");MessageBox.Show(this,"Le workflow n’a pas pu être chargé.","Workflow des projets",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}statusChoices.Add(existing.Status);statusChoices.AddRange(workflow.AllowedTransitions.Where(item=>item.From==existing.Status).Select(item=>item.To));statusChoices=statusChoices.Distinct().ToList();foreach(ProjectStatus option in statusChoices)status.Items.Add(option switch{ProjectStatus.Draft=>"Brouillon",ProjectStatus.InProgress=>"En cours",ProjectStatus.NeedsReview=>"À revoir",ProjectStatus.Approved=>"Approuvé",ProjectStatus.Archived=>"Archivé",_=>"Inconnu"});status.SelectedIndex=statusChoices.IndexOf(existing.Status);}
 // A NumericUpDown throws if Value is set outside 0–100, so an existing progress value is clamped
 // to that range.
 NumericUpDown progress=new(){Dock=DockStyle.Left,Width=140,Minimum=0,Maximum=100,Value=Math.Clamp(existing?.ProgressPercent??0,0,100)};
 grid.Controls.Add(FieldLabel("Nom du projet"),0,0);grid.Controls.Add(name,0,1);grid.Controls.Add(FieldLabel("Description"),0,2);grid.Controls.Add(description,0,3);grid.Controls.Add(FieldLabel("Étape du workflow"),0,4);grid.Controls.Add(status,0,5);grid.Controls.Add(FieldLabel("Progression métier (%)"),0,6);grid.Controls.Add(progress,0,7);
 FlowLayoutPanel actions=new(){Dock=DockStyle.Bottom,Height=54,FlowDirection=FlowDirection.RightToLeft,Padding=new(0,4,14,4),BackColor=Color.White};
 Button save=MakeActionButton(existing==null?"Créer le projet":"Enregistrer");Button cancel=new(){Text="Annuler",Width=100,Height=40,DialogResult=DialogResult.Cancel};actions.Controls.Add(save);actions.Controls.Add(cancel);dialog.Controls.Add(grid);dialog.Controls.Add(actions);dialog.AcceptButton=save;dialog.CancelButton=cancel;
 // An empty or whitespace name keeps the dialog open; only a valid name sets OK.
 save.Click+=(_,_)=>{if(string.IsNullOrWhiteSpace(name.Text)){MessageBox.Show(dialog,"Le nom du projet est requis.");return;}dialog.DialogResult=DialogResult.OK;dialog.Close();};
 // Cancelling sends nothing and leaves the view unchanged.
 if(dialog.ShowDialog(this)!=DialogResult.OK)return;
 // Creation sends only name and description, so the stage and progress shown in the dialog are
 // used only when updating. The id is escaped because it goes into the URL path. The view
 // refreshes only after the call succeeds; any failure is logged and reported instead.
 try{if(existing==null)await _api.PostJsonAsync<CreateProjectRequest,ProjectDto>("api/projects",new(name.Text.Trim(),description.Text.Trim()),CancellationToken.None);else await _api.PutJsonAsync<UpdateProjectRequest,ProjectDto>($"api/projects/{Uri.EscapeDataString(existing.Id)}",new(name.Text.Trim(),description.Text.Trim(),statusChoices[status.SelectedIndex],(int)progress.Value),CancellationToken.None);await NavigateAsync("Projets");}catch(Exception exception){_logger.Error(exception,"Enregistrement de projet impossible");MessageBox.Show(this,"Le projet n’a pas pu être enregistré. Vérifie les champs et les autorisations.","Erreur projet",MessageBoxButtons.OK,MessageBoxIcon.Error);}}
/// <summary>
/// If the workflow cannot be read, the editor is not shown at all. This avoids saving over it
/// starting from an empty set.
/// </summary>
private async Task EditProjectWorkflowAsync(){ProjectWorkflowDto workflow;try{workflow=await _api.GetAsync<ProjectWorkflowDto>("api/projects/workflow",CancellationToken.None)??ProjectWorkflowDefaults.Create();}catch(Exception exception){_logger.Error(exception,"Lecture du workflow projet impossible");MessageBox.Show(this,"Le workflow n’a pas pu être chargé.","Workflow des projets",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
 // These are every ordered pair of distinct stages, so 5 stages give 5 × 4 = 20 options. The
 // labels dictionary must cover every enum value, or the indexing when filling the list throws for
 // an unlisted stage.
 ProjectStatus[] statuses=Enum.GetValues<ProjectStatus>();ProjectTransitionDto[] options=statuses.SelectMany(source=>statuses,(source,target)=>new{source,target}).Where(e=>e.source!=e.target).Select(e=>new ProjectTransitionDto(e.source,e.target)).ToArray();Dictionary<ProjectStatus,string> labels=new(){[ProjectStatus.Draft]="Brouillon",[ProjectStatus.InProgress]="En cours",[ProjectStatus.NeedsReview]="À revoir",[ProjectStatus.Approved]="Approuvé",[ProjectStatus.Archived]="Archivé"};
 using Form dialog=new(){Text="Workflow des projets",StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,ClientSize=new(520,620),MaximizeBox=false,MinimizeBox=false,BackColor=Color.White};
 TableLayoutPanel grid=new(){Dock=DockStyle.Fill,Padding=new(18),ColumnCount=1,RowCount=3,BackColor=Color.White};grid.RowStyles.Add(new(SizeType.Absolute,52));grid.RowStyles.Add(new(SizeType.Percent,100));grid.RowStyles.Add(new(SizeType.Absolute,52));
 grid.Controls.Add(new Label(){Text="Cochez les transitions autorisées. L’API refusera les autres et journalisera chaque changement.",Dock=DockStyle.Fill,AutoSize=false,ForeColor=Color.FromArgb(78,94,84)},0,0);
 // Items are added in the same order as options, so a checked index is also an index into options.
 // A pair is pre-checked when the stored workflow contains an equal transition.
 CheckedListBox choices=new(){Dock=DockStyle.Fill,CheckOnClick=true,IntegralHeight=false,BorderStyle=BorderStyle.FixedSingle};foreach(ProjectTransitionDto option in options){int index=choices.Items.Add($"{labels[option.From]}  →  {labels[option.To]}");if(workflow.AllowedTransitions.Contains(option))choices.SetItemChecked(index,true);}grid.Controls.Add(choices,0,1);
 FlowLayoutPanel actions=new(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,BackColor=Color.White,Padding=new(0,6,0,0)};Button save=MakeActionButton("Enregistrer");Button cancel=new(){Text="Annuler",Width=100,Height=40,DialogResult=DialogResult.Cancel};actions.Controls.Add(save);actions.Controls.Add(cancel);grid.Controls.Add(actions,0,2);dialog.Controls.Add(grid);dialog.AcceptButton=save;dialog.CancelButton=cancel;
 // An empty selection is refused so that no stage is left without any way out.
 save.Click+=(_,_)=>{if(choices.CheckedItems.Count==0){MessageBox.Show(dialog,"Autorise au moins une transition pour éviter de bloquer le workflow.");return;}dialog.DialogResult=DialogResult.OK;dialog.Close();};
 // The checked indices are mapped back through options, which relies on that one-to-one order. The
 // controls are still readable here because the using dialog is disposed only at the end of the
 // method.
 if(dialog.ShowDialog(this)!=DialogResult.OK)return;ProjectTransitionDto[] selected=choices.CheckedIndices.Cast<int>().Select(index=>options[index]).ToArray();
 try{await _api.PutJsonAsync<UpdateProjectWorkflowRequest,ProjectWorkflowDto>("api/projects/workflow",new(selected),CancellationToken.None);await NavigateAsync("Projets");}catch(Exception exception){_logger.Error(exception,"Enregistrement du workflow projet impossible");MessageBox.Show(this,"Le workflow n’a pas pu être enregistré. Vérifie le rôle et réessaie.","Workflow non enregistré",MessageBoxButtons.OK,MessageBoxIcon.Error);}}
private async Task CreateKanbanTaskAsync(IReadOnlyList<WorkspaceMemberDto> members,IReadOnlyList<ProjectDto> projects){using Form dialog=new(){Text="Nouvelle tâche Kanban",StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,ClientSize=new(540,500),MaximizeBox=false,MinimizeBox=false,BackColor=Color.White};
// The twelve heights match RowCount=12, giving six label and field pairs.
TableLayoutPanel grid=new(){Dock=DockStyle.Fill,Padding=new(20),ColumnCount=1,RowCount=12,BackColor=Color.White};foreach(int h in new[]{22,34,22,80,22,34,22,34,22,34,22,34})grid.RowStyles.Add(new(SizeType.Absolute,h));
// Suspended members are left out of the owner list. Index 0 of both the owner and project lists
// carries a null Id, meaning no owner and no project.
TextBox title=new(){Dock=DockStyle.Fill,PlaceholderText="Titre court"};TextBox description=new(){Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Vertical,PlaceholderText="Contexte et critère de fin"};ComboBox column=new(){Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};column.Items.AddRange(["À faire","En cours","Bloqué","Terminé"]);column.SelectedIndex=0;ComboBox priority=new(){Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};priority.Items.AddRange(["Normale","Urgente","Basse"]);priority.SelectedIndex=0;ComboBox owner=new(){Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};owner.Items.Add(new MemberChoice(null,"Non attribuée"));foreach(WorkspaceMemberDto member in members.Where(member=>!member.IsSuspended))owner.Items.Add(new MemberChoice(member.Id,member.Name));owner.DisplayMember=nameof(MemberChoice.Name);owner.SelectedIndex=0;ComboBox project=new(){Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};project.Items.Add(new ProjectChoice(null,"Aucun projet"));foreach(ProjectDto available in projects)project.Items.Add(new ProjectChoice(available.Id,available.Name));project.DisplayMember=nameof(ProjectChoice.Name);project.SelectedIndex=0;grid.Controls.Add(FieldLabel("Titre"),0,0);grid.Controls.Add(title,0,1);grid.Controls.Add(FieldLabel("Description"),0,2);grid.Controls.Add(description,0,3);grid.Controls.Add(FieldLabel("Colonne"),0,4);grid.Controls.Add(column,0,5);grid.Controls.Add(FieldLabel("Priorité"),0,6);grid.Controls.Add(priority,0,7);grid.Controls.Add(FieldLabel("Responsable"),0,8);grid.Controls.Add(owner,0,9);grid.Controls.Add(FieldLabel("Projet"),0,10);grid.Controls.Add(project,0,11);
FlowLayoutPanel actions=new(){Dock=DockStyle.Bottom,Height=50,FlowDirection=FlowDirection.RightToLeft,Padding=new(0,4,14,4),BackColor=Color.White};Button save=MakeActionButton("Ajouter");Button cancel=new(){Text="Annuler",Width=100,Height=40,DialogResult=DialogResult.Cancel};actions.Controls.Add(save);actions.Controls.Add(cancel);dialog.Controls.Add(grid);dialog.Controls.Add(actions);dialog.AcceptButton=save;dialog.CancelButton=cancel;
// Same rule here: a blank title keeps the dialog open.
save.Click+=(_,_)=>{if(string.IsNullOrWhiteSpace(title.Text)){MessageBox.Show(dialog,"Le titre est requis.");return;}dialog.DialogResult=DialogResult.OK;dialog.Close();};
if(dialog.ShowDialog(this)!=DialogResult.OK)return;MemberChoice? assignee=owner.SelectedItem as MemberChoice;ProjectChoice? selectedProject=project.SelectedItem as ProjectChoice;string selectedColumn=column.SelectedIndex switch{1=>"in_progress",2=>"blocked",3=>"done",_=>"todo"};int selectedPriority=priority.SelectedIndex switch{1=>3,2=>1,_=>2};
try{await _api.PostJsonAsync<CreateKanbanTaskRequest,KanbanTaskDto>("api/kanban/tasks",new(title.Text.Trim(),description.Text.Trim(),selectedColumn,selectedPriority,selectedProject?.Id,assignee?.Id),CancellationToken.None);await NavigateAsync("Kanban");}catch(Exception exception){_logger.Error(exception,"Création de tâche Kanban impossible");MessageBox.Show(this,"La tâche n’a pas pu être enregistrée. Vérifie le projet et le responsable.","Kanban",MessageBoxButtons.OK,MessageBoxIcon.Error);}}}

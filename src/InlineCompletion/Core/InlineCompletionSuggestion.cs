using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Shell;
using PriteDor.Extension.InlineCompletion.Models;

namespace PriteDor.Extension.InlineCompletion.Core
{
    /// <summary>
    /// 基于VS SDK的内联补全建议实现
    /// 负责处理代码建议的生命周期管理和生成操作
    /// </summary>
    internal class InlineCompletionSuggestion : SuggestionBase
    {
        /// <summary>
        /// 内联补全实例引用
        /// </summary>
        private readonly InlineCompletionsInstance _instance;

        /// <summary>
        /// 取消令牌源，用于管理异步取消
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// 获取建议的提案列表
        /// </summary>
        internal IReadOnlyList<ProposalBase> Proposals { get; }

        /// <summary>
        /// 获取提示样式
        /// </summary>
        public override TipStyle TipStyle { get; }

        /// <summary>
        /// 指示是否有多个建议
        /// </summary>
        public override bool HasMultipleSuggestions => Proposals.Count > 1;

        /// <summary>
        /// 获取编辑显示样式
        /// </summary>
        public override EditDisplayStyle EditStyle { get; }

        /// <summary>
        /// 建议的元素列表，用于属性提供器
        /// </summary>
        public override IReadOnlyList<TipElement> Elements { get; }

        /// <summary>
        /// 属性变化事件
        /// </summary>
        public override event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 初始化建议实例
        /// </summary>
        /// <param name="instance">内联完成实例</param>
        /// <param name="proposals">建议列表</param>
        /// <param name="tipStyle">提示样式</param>
        /// <param name="displayStyle">显示样式</param>
        internal InlineCompletionSuggestion(InlineCompletionsInstance instance, IReadOnlyList<ProposalBase> proposals, TipStyle tipStyle = default, EditDisplayStyle displayStyle = default)
        {
            this._instance = instance ?? throw new ArgumentNullException(nameof(instance));
            this.Proposals = proposals ?? throw new ArgumentNullException(nameof(proposals));
            this.TipStyle = tipStyle;
            this.EditStyle = displayStyle;
            // Linked to the shell shutdown token, so closing Visual Studio also cancels this
            // source without a separate call.
            this._cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(VsShellUtilities.ShutdownToken);
        }

        /// <summary>
        /// 当用户更换建议提案时调用
        /// </summary>
        /// <param name="session">建议会话</param>
        /// <param name="originalProposal">原始提案</param>
        /// <param name="currentProposal">当前提案</param>
        /// <param name="forward">是否向前切换</param>
        /// <param name="cancel">取消令牌</param>
        public override async Task OnChangeProposalAsync(
            SuggestionSessionBase session,
            ProposalBase originalProposal,
            ProposalBase currentProposal,
            bool forward,
            CancellationToken cancel)
        {
            var currentSession = _instance.CurrentSession;
            if (currentSession != null)
            {
                // The position is looked up from the instance's current session rather than from
                // currentProposal, and compared by reference; if it is not one of this
                // suggestion's proposals, nothing is cycled.
                int index = IndexOf(currentSession.Proposal);
                if (index >= 0)
                {
                    // Steps one proposal and wraps at both ends: with 3 proposals, forward from
                    // index 2 gives (2+1)%3 = 0, and backward from 0 gives (0+3-1)%3 = 2. Adding
                    // Count before subtracting keeps the left operand non-negative, since C# %
                    // keeps the sign of the dividend.
                    index = forward ? (index + 1) % Proposals.Count : (index + Proposals.Count - 1) % Proposals.Count;
                    await _instance.DisplayProposalAsync((InlineCompletionItem)Proposals[index], VsShellUtilities.ShutdownToken);
                }
            }
        }

        /// <summary>
        /// 当用户完全采纳建议时调用
        /// </summary>
        /// <param name="session">建议会话</param>
        /// <param name="originalProposal">原始提案</param>
        /// <param name="currentProposal">当前提案</param>
        /// <param name="reason">接受原因</param>
        /// <param name="cancel">取消令牌</param>
        public override Task OnAcceptedAsync(
            SuggestionSessionBase session,
            ProposalBase originalProposal,
            ProposalBase currentProposal,
            ReasonForAccept reason,
            CancellationToken cancel)
        {
            // Outstanding work tied to this suggestion is cancelled before the provider is told of
            // the outcome; the same order is used on dismissal.
            CancelTokens();
            _instance.CompletionProvider.HandleDidAcceptCompletionItem(
                (InlineCompletionItem)originalProposal,
                ConvertAcceptReason(reason),
                cancel);
            
            // Bit 2 of the proposal flags asks for a follow-up suggestion at the caret right after
            // acceptance; the request carries no completion state.
            if ((originalProposal.Flags & ProposalFlags.QueueProposalRequestOnCommit) != 0)
            {
                var currentPosition = _instance.View.Caret.Position;
                _instance.EnqueueProposal(currentPosition.VirtualBufferPosition, completionState: null, scenario: CompletionScenario.CompletedProposal);
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// 当建议被取消时调用
        /// </summary>
        /// <param name="session">建议会话</param>
        /// <param name="originalProposal">原始提案</param>
        /// <param name="currentProposal">当前提案</param>
        /// <param name="reason">取消原因</param>
        /// <param name="cancel">取消令牌</param>
        public override Task OnDismissedAsync(
            SuggestionSessionBase session,
            ProposalBase originalProposal,
            ProposalBase currentProposal,
            ReasonForDismiss reason,
            CancellationToken cancel)
        {
            CancelTokens();
            _instance.CompletionProvider.HandleDidDismissCompletionItem(
                (InlineCompletionItem)originalProposal,
                ConvertDismissReason(reason),
                cancel);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 当建议显示状态发生变化但建议没有被重新计算时调用
        /// </summary>
        /// <param name="session">建议会话</param>
        /// <param name="originalProposal">原始提案</param>
        /// <param name="currentProposal">当前提案</param>
        /// <param name="reason">更新原因</param>
        /// <param name="caret">光标位置</param>
        /// <param name="completionState">完成状态</param>
        /// <param name="cancel">取消令牌</param>
        public override async Task OnProposalUpdatedAsync(
            SuggestionSessionBase session,
            ProposalBase originalProposal,
            ProposalBase currentProposal,
            ReasonForUpdate reason,
            VirtualSnapshotPoint caret,
            CompletionState completionState,
            CancellationToken cancel)
        {
            // Updates for proposals of any other type are ignored.
            if (!(currentProposal is InlineCompletionItem currentItem))
            {
                return;
            }

            var shouldInvalidate = false;
            var scenario = CompletionScenario.CaretMove;

            // Only a divergence after typing, a caret move or Enter asks for a new completion; any
            // other reason leaves the suggestion as it is.
            switch (reason)
            {
                case ReasonForUpdate.DivergedAfterTypeChar:
                    // Typing that still matches the start of the shown completion keeps it; only a
                    // mismatch drops it and asks for a new one as a typed-character request.
                    if (!currentItem.CheckPrefixMatch(caret))
                    {
                        shouldInvalidate = true;
                        scenario = CompletionScenario.TypeChar;
                    }
                    break;
                case ReasonForUpdate.DivergedAfterCaretMove:
                    if (!currentItem.CheckPrefixMatch(caret))
                    {
                        shouldInvalidate = true;
                        scenario = CompletionScenario.CaretMove;
                    }
                    break;
                // Enter always invalidates, whether or not the prefix still matches, and requests
                // again with the Return scenario.
                case ReasonForUpdate.DivergedAfterReturn:
                    shouldInvalidate = true;
                    scenario = CompletionScenario.Return;
                    break;
            }

            if (shouldInvalidate)
            {
                // The current session is cleared before the new request is queued, so cycling in
                // OnChangeProposalAsync finds no session until a new one is set.
                _instance.CurrentSession = null;
                _instance.EnqueueProposal(caret, completionState, scenario);
            }
        }

        /// <summary>
        /// 取消所有取消令牌
        /// </summary>
        internal void CancelTokens()
        {
            try
            {
                // Cancel is skipped once requested, so accept and dismiss can both call this; a
                // source already disposed elsewhere is ignored. Disposing unlinks the source from
                // the shutdown token, which outlives every suggestion.
                if (_cancellationTokenSource is { IsCancellationRequested: false })
                {
                    _cancellationTokenSource.Cancel();
                }
                _cancellationTokenSource?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// 查找提案在列表中的索引
        /// </summary>
        /// <param name="proposal">要查找的提案</param>
        /// <returns>索引，未找到返回-1</returns>
        private int IndexOf(ProposalBase proposal)
        {
            // A null proposal returns -1 without scanning.
            if (proposal is not null)
            {
                for (int i = 0; i < Proposals.Count; i++)
                {
                    if (proposal == Proposals[i])
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// 转换接受原因
        /// </summary>
        /// <param name="reason">VS接受原因</param>
        /// <returns>内部完成动作类型</returns>
        private CompletionAction ConvertAcceptReason(ReasonForAccept reason)
        {
            // Every accept reason maps to the same action.
            return CompletionAction.Accepted;
        }

        /// <summary>
        /// 转换取消原因
        /// </summary>
        /// <param name="reason">VS取消原因</param>
        /// <returns>内部完成动作类型</returns>
        private CompletionAction ConvertDismissReason(ReasonForDismiss reason)
        {
            switch (reason)
            {
                case ReasonForDismiss.DismissedAfterUserEscape:
                    return CompletionAction.CancelledByEscape;
                case ReasonForDismiss.DismissedAfterBackspace:
                    return CompletionAction.CancelledByBackspace;
                case ReasonForDismiss.DismissedAfterCaretMove:
                    return CompletionAction.CancelledByCaretMove;
                // Any dismiss reason other than Escape, Backspace or caret move is reported as a
                // plain cancel.
                default:
                    return CompletionAction.Cancelled;
            }
        }
    }
}
